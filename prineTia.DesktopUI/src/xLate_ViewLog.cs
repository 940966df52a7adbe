/*
 * Shows the logged messages of one route as two grids, one for the route's sending module and one
 * for its receiving module, and lets the user open a single message in full. Picking a route
 * rebuilds both lists from the modules' disk logs and refills both grids. Clicking a grid row uses
 * the row's hidden Uid to find the entry in that list and shows its lines in a detail panel. The
 * detail panel and the grid pair share the same area and are swapped by visibility. The initialize
 * flag keeps route loading from running while the constructor fills the route list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using prineTia;
using prineTia.Framework;
using prineTia.DesktopUI;
using C1.Win.C1FlexGrid;

namespace prineTia.DesktopUI
{
    /// <summary>
    /// Implements IProvideLoggerContext so the control itself can be passed to the Logger created
    /// in the constructor.
    /// </summary>
    public class xLate_ViewLog : System.Windows.Forms.UserControl, IProvideLoggerContext
    {
        private System.ComponentModel.IContainer components;
        private GroupBox gb_pair;
        private C1FlexGrid fg_Destination;
        private ListBox lb_Routes;
        private Label lbl_Feedback;
        private Label lbl_Dest;
        private Label lbl_Source;
        private C1FlexGrid fg_Source;
        private Label lbl_TranlatorName;

        #region Local Used Declarations
        private ConfigDb db;
        /// <summary>
        /// Replaced on every route selection; the click handlers search these lists, so the grids
        /// and lists must always come from the same load.
        /// </summary>
        private DiskBackedSyncList<HL7LogEntry> m_SourceLogQue;
        private DiskBackedSyncList<HL7LogEntry> m_DestLogQue;
        private ILogger m_log;

        /// <summary>
        /// These explicit members are the values this control supplies as its logger context: a
        /// caller name, a log directory and DEBUG as the maximum level.
        /// </summary>
        string IProvideLoggerContext.CallerName { get { return "xLateUI"; } }
        string IProvideLoggerContext.LogDirectory { get { return "xLate"; } }
        LL IProvideLoggerContext.MaxLogLevel { get { return LL.Debug; } }

        /// <summary>
        /// Stays true until the constructor ends, because setting SelectedIndex raises
        /// SelectedIndexChanged, and the handler would otherwise try to load a route for the
        /// "&lt;Select&gt;" placeholder.
        /// </summary>
        bool initialize = true;
        private RichTextBox rtb_data;
        private GroupBox gb_Detail;
        private Button btn_Close;
        private Label lbl_DetailOf;
        #endregion

        #region Constructors / Tear Down
        public xLate_ViewLog(ConfigDb db_)
        {
            InitializeComponent();
            initialize = true;
            db = db_;

            // Populate the route list.
            List<xRoute> routes = db.ReadRoutes();
            lb_Routes.Items.Clear();
            // The placeholder sits at index 0, so no logs load until the user picks a real route;
            // routes follow in the order ReadRoutes returns them.
            lb_Routes.Items.Add("<Select>");            
            foreach ( xRoute route in routes)
                lb_Routes.Items.Add(route.description);
            lb_Routes.SelectedIndex = 0;

            m_log = new Logger(this);
            lbl_TranlatorName.Text = db.ReadTranslatorName();

            // Both group boxes get the same location and size, overriding the designer values, so
            // the detail panel exactly covers the grid pair when the two are swapped.
            gb_pair.Location = new Point(12, 161);
            gb_pair.Size = new Size(969, 557);
            gb_Detail.Visible = false;
            gb_Detail.Location = new Point(12, 161);
            gb_Detail.Size = new Size(969, 557);

            initialize = false;
        }
        #endregion

        #region Build Destination
        private void setupDestFG(xRoute route)
        {
            try
            {
                // Create the Queues
                //
                m_DestLogQue = new DiskBackedSyncList<HL7LogEntry>(m_log, Path.Combine(new String[] { db.DatabaseDir, route.dst_module_name + "-Log.db" }));

                // Find the modules
                //
                xModule ddevice = db.ReadModule(route.dst_module_name);
                lbl_Dest.Text = ddevice.description;

                // Open via file system
                //
                m_DestLogQue.ReadFromDisk();

                // Start zero and build out rows
                //
                fg_Destination.Rows.Count = 1;
                fg_Destination.Cols.Count = 5;
                fg_Destination.Cols[1].Name = "Uid";
                fg_Destination.Cols[2].Name = "Status";
                fg_Destination.Cols[3].Name = "DateTime";
                fg_Destination.Cols[4].Name = "PID";

                fg_Destination.Rows[0]["Uid"] = "Uid";
                fg_Destination.Rows[0]["Status"] = "Status";
                fg_Destination.Rows[0]["DateTime"] = "Date/Time";
                fg_Destination.Rows[0]["PID"] = "Patient";

                // Uid stays in the grid but hidden, because the click handler reads it to match a
                // row to its log entry.
                fg_Destination.Cols[1].Visible = false;

                for (int j = 0; j < m_DestLogQue.Count; j++)
                {
                    fg_Destination.Rows.Add();
                    fg_Destination.Rows[fg_Destination.Rows.Count - 1]["Uid"] = m_DestLogQue[j].MessageUid;
                    fg_Destination.Rows[fg_Destination.Rows.Count - 1]["Status"] = m_DestLogQue[j].Storage.Status;
                    fg_Destination.Rows[fg_Destination.Rows.Count - 1]["DateTime"] = m_DestLogQue[j].Timestamp.ToString("MM/dd/yyyy HH:mm:ss");
                    // The second stored line of each message is shown as the patient; a one-line
                    // message shows none.
                    fg_Destination.Rows[fg_Destination.Rows.Count - 1]["PID"] = m_DestLogQue[j].Storage.Lines.Count > 1 ? m_DestLogQue[j].Storage.Lines[1] : string.Empty;
                }

                fg_Destination.AutoSizeCols();
                fg_Destination.ExtendLastCol = true;

                // Each route change subscribes again, so the previous subscription goes first.
                fg_Destination.MouseClick -= fg_Destination_MouseClick;
                fg_Destination.MouseClick += fg_Destination_MouseClick;
            }
            catch (System.Exception ex)
            {
                lbl_Feedback.Text = ex.Message;
                lbl_Feedback.Visible = true;
            }
        }

        private void fg_Destination_MouseClick(object sender, MouseEventArgs e)
        {
            // MouseRow is 0 on the header and -1 when the click is below the last row, so both
            // cases are ignored.
            if (fg_Destination.MouseRow < 1)
                return;

            int row = fg_Destination.MouseRow;
            // Find returns every entry with this Uid, and only the first match is shown; the cell
            // value is cast back to Guid because it was stored as one.
            List<HL7LogEntry> result = m_DestLogQue.Find(hl => hl.MessageUid == (Guid)fg_Destination.Rows[fg_Destination.MouseRow]["Uid"]);
            if (result.Count == 0)
                return;
            rtb_data.Clear();
            StringBuilder sb = new StringBuilder();
            foreach (string l in result[0].Storage.Lines)
                sb.Append(l + System.Environment.NewLine);
            rtb_data.Text = sb.ToString();

            // The heading names the module the message came from before the detail panel replaces
            // the grids.
            lbl_DetailOf.Text = "Detail of " + lbl_Dest.Text;
            gb_pair.Visible = false;
            gb_Detail.Visible = true;
        }
        #endregion

        #region Build Source
        private void setupSourceFG(xRoute route)
        {
            try
            {
                // Create the Queues
                //
                m_SourceLogQue = new DiskBackedSyncList<HL7LogEntry>(m_log, Path.Combine(new String[] { db.DatabaseDir, route.src_module_name + "-Log.db" }));

                // Find the modules
                //
                xModule sdevice = db.ReadModule(route.src_module_name);
                lbl_Source.Text = sdevice.description;

                // Open via file system
                //
                m_SourceLogQue.ReadFromDisk();

                // Start zero and build out rows
                //
                fg_Source.Rows.Count = 1;
                // The source grid has no Status column, so it uses four columns: the hidden column
                // 0, then Uid, DateTime and PID.
                fg_Source.Cols.Count = 4;
                fg_Source.Cols[1].Name = "Uid";
                fg_Source.Cols[2].Name = "DateTime";
                fg_Source.Cols[3].Name = "PID";

                fg_Source.Rows[0]["Uid"] = "Uid";
                fg_Source.Rows[0]["DateTime"] = "Date/Time";
                fg_Source.Rows[0]["PID"] = "Patient";

                fg_Source.Cols[1].Visible = false;

                for (int j = 0; j < m_SourceLogQue.Count; j++)
                {
                    fg_Source.Rows.Add();
                    fg_Source.Rows[fg_Source.Rows.Count - 1]["Uid"] = m_SourceLogQue[j].MessageUid; 
                    fg_Source.Rows[fg_Source.Rows.Count - 1]["DateTime"] = m_SourceLogQue[j].Timestamp.ToString("MM/dd/yyyy HH:mm:ss");
                    fg_Source.Rows[fg_Source.Rows.Count - 1]["PID"] = m_SourceLogQue[j].Storage.Lines.Count > 1 ? m_SourceLogQue[j].Storage.Lines[1] : string.Empty;
                }

                fg_Source.AutoSizeCols();
                fg_Source.ExtendLastCol = true;

                fg_Source.MouseClick -= fg_Source_MouseClick;
                fg_Source.MouseClick += fg_Source_MouseClick;
            }
            catch (System.Exception ex)
            {
                lbl_Feedback.Text = ex.Message;
                lbl_Feedback.Visible = true;
            }
        }

        private void fg_Source_MouseClick(object sender, MouseEventArgs e)
        {
            if (fg_Source.MouseRow < 1)
                return;

            int row = fg_Source.MouseRow;
            List<HL7LogEntry> result = m_SourceLogQue.Find(hl => hl.MessageUid == (Guid)fg_Source.Rows[fg_Source.MouseRow]["Uid"]);
            if (result.Count == 0)
                return;
            rtb_data.Clear();
            StringBuilder sb = new StringBuilder();
            foreach (string l in result[0].Storage.Lines)
                sb.Append(l + System.Environment.NewLine);
            rtb_data.Text = sb.ToString();

            lbl_DetailOf.Text = "Detail of " + lbl_Source.Text;

            gb_pair.Visible = false;
            gb_Detail.Visible = true;
        }
        #endregion

        /// <summary>
        /// Loads both ends of the chosen route. Because each setup method catches its own
        /// exceptions, a failure on the source side still lets the destination side load.
        /// </summary>
        private void lb_Routes_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (initialize)
                return;

            lbl_Feedback.Visible = false;
            try
            {
                // The list shows route descriptions, so the selected text is what is used to read
                // the route back.
                xRoute route = db.ReadRoute(lb_Routes.SelectedItem.ToString());
                setupSourceFG(route);
                setupDestFG(route);
            }
            catch (System.Exception ex)
            {
                // Only failures outside the two setup methods, such as ReadRoute throwing, reach
                // here; the setup methods make the feedback label visible themselves.
                lbl_Feedback.Text = ex.Message;
                lbl_Feedback.Visible = true;
            }
        }

        #region Close Down
        protected override void Dispose(bool disposing)
        {
            // Releases designer components only on an explicit dispose, never during finalization.
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The designer sets placeholder sizes and locations for the group boxes; the constructor
        /// overrides them after this runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.gb_pair = new System.Windows.Forms.GroupBox();
            this.lbl_Dest = new System.Windows.Forms.Label();
            this.lbl_Source = new System.Windows.Forms.Label();
            this.fg_Destination = new C1.Win.C1FlexGrid.C1FlexGrid();
            this.fg_Source = new C1.Win.C1FlexGrid.C1FlexGrid();
            this.lb_Routes = new System.Windows.Forms.ListBox();
            this.lbl_Feedback = new System.Windows.Forms.Label();
            this.lbl_TranlatorName = new System.Windows.Forms.Label();
            this.rtb_data = new System.Windows.Forms.RichTextBox();
            this.gb_Detail = new System.Windows.Forms.GroupBox();
            this.lbl_DetailOf = new System.Windows.Forms.Label();
            this.btn_Close = new System.Windows.Forms.Button();
            this.gb_pair.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.fg_Destination)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.fg_Source)).BeginInit();
            this.gb_Detail.SuspendLayout();
            this.SuspendLayout();
            // 
            // gb_pair
            // 
            this.gb_pair.Controls.Add(this.lbl_Dest);
            this.gb_pair.Controls.Add(this.lbl_Source);
            this.gb_pair.Controls.Add(this.fg_Destination);
            this.gb_pair.Controls.Add(this.fg_Source);
            this.gb_pair.Location = new System.Drawing.Point(718, 609);
            this.gb_pair.Name = "gb_pair";
            this.gb_pair.Size = new System.Drawing.Size(263, 109);
            this.gb_pair.TabIndex = 2;
            this.gb_pair.TabStop = false;
            // 
            // lbl_Dest
            // 
            this.lbl_Dest.AutoSize = true;
            this.lbl_Dest.Location = new System.Drawing.Point(519, 16);
            this.lbl_Dest.Name = "lbl_Dest";
            this.lbl_Dest.Size = new System.Drawing.Size(35, 13);
            this.lbl_Dest.TabIndex = 3;
            this.lbl_Dest.Text = "label1";
            // 
            // lbl_Source
            // 
            this.lbl_Source.AutoSize = true;
            this.lbl_Source.Location = new System.Drawing.Point(17, 16);
            this.lbl_Source.Name = "lbl_Source";
            this.lbl_Source.Size = new System.Drawing.Size(35, 13);
            this.lbl_Source.TabIndex = 2;
            this.lbl_Source.Text = "label1";
            // 
            // fg_Destination
            // 
            this.fg_Destination.ColumnInfo = "10,1,0,0,0,95,Columns:0{Visible:False;}\t";
            this.fg_Destination.Location = new System.Drawing.Point(522, 46);
            this.fg_Destination.Name = "fg_Destination";
            this.fg_Destination.Rows.DefaultSize = 19;
            this.fg_Destination.Size = new System.Drawing.Size(440, 489);
            this.fg_Destination.TabIndex = 1;
            // 
            // fg_Source
            // 
            this.fg_Source.ColumnInfo = "10,1,0,0,0,95,Columns:0{Visible:False;}\t";
            this.fg_Source.Location = new System.Drawing.Point(6, 46);
            this.fg_Source.Name = "fg_Source";
            this.fg_Source.Rows.DefaultSize = 19;
            this.fg_Source.Size = new System.Drawing.Size(440, 489);
            this.fg_Source.TabIndex = 0;
            // 
            // lb_Routes
            // 
            this.lb_Routes.FormattingEnabled = true;
            this.lb_Routes.Location = new System.Drawing.Point(70, 26);
            this.lb_Routes.Name = "lb_Routes";
            this.lb_Routes.Size = new System.Drawing.Size(331, 95);
            this.lb_Routes.TabIndex = 3;
            this.lb_Routes.SelectedIndexChanged += new System.EventHandler(this.lb_Routes_SelectedIndexChanged);
            // 
            // lbl_Feedback
            // 
            this.lbl_Feedback.AutoSize = true;
            this.lbl_Feedback.Location = new System.Drawing.Point(67, 135);
            this.lbl_Feedback.Name = "lbl_Feedback";
            this.lbl_Feedback.Size = new System.Drawing.Size(35, 13);
            this.lbl_Feedback.TabIndex = 4;
            this.lbl_Feedback.Text = "label1";
            this.lbl_Feedback.Visible = false;
            // 
            // lbl_TranlatorName
            // 
            this.lbl_TranlatorName.AutoSize = true;
            this.lbl_TranlatorName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_TranlatorName.Location = new System.Drawing.Point(493, 69);
            this.lbl_TranlatorName.Name = "lbl_TranlatorName";
            this.lbl_TranlatorName.Size = new System.Drawing.Size(57, 20);
            this.lbl_TranlatorName.TabIndex = 5;
            this.lbl_TranlatorName.Text = "label1";
            // 
            // rtb_data
            // 
            this.rtb_data.Location = new System.Drawing.Point(6, 76);
            this.rtb_data.Name = "rtb_data";
            this.rtb_data.ReadOnly = true;
            this.rtb_data.Size = new System.Drawing.Size(946, 447);
            this.rtb_data.TabIndex = 6;
            this.rtb_data.Text = "";
            // 
            // gb_Detail
            // 
            this.gb_Detail.Controls.Add(this.lbl_DetailOf);
            this.gb_Detail.Controls.Add(this.btn_Close);
            this.gb_Detail.Controls.Add(this.rtb_data);
            this.gb_Detail.Location = new System.Drawing.Point(27, 173);
            this.gb_Detail.Name = "gb_Detail";
            this.gb_Detail.Size = new System.Drawing.Size(938, 111);
            this.gb_Detail.TabIndex = 7;
            this.gb_Detail.TabStop = false;
            // 
            // lbl_DetailOf
            // 
            this.lbl_DetailOf.AutoSize = true;
            this.lbl_DetailOf.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_DetailOf.Location = new System.Drawing.Point(28, 34);
            this.lbl_DetailOf.Name = "lbl_DetailOf";
            this.lbl_DetailOf.Size = new System.Drawing.Size(51, 16);
            this.lbl_DetailOf.TabIndex = 8;
            this.lbl_DetailOf.Text = "label1";
            // 
            // btn_Close
            // 
            this.btn_Close.Location = new System.Drawing.Point(783, 29);
            this.btn_Close.Name = "btn_Close";
            this.btn_Close.Size = new System.Drawing.Size(75, 23);
            this.btn_Close.TabIndex = 7;
            this.btn_Close.Text = "Close";
            this.btn_Close.UseVisualStyleBackColor = true;
            this.btn_Close.Click += new System.EventHandler(this.btn_Close_Click);
            // 
            // xLateUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1008, 730);
            this.Controls.Add(this.gb_Detail);
            this.Controls.Add(this.lbl_TranlatorName);
            this.Controls.Add(this.lbl_Feedback);
            this.Controls.Add(this.lb_Routes);
            this.Controls.Add(this.gb_pair);
            this.Name = "xLateUI";
            this.Text = "HL7 Translator";
            this.gb_pair.ResumeLayout(false);
            this.gb_pair.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.fg_Destination)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.fg_Source)).EndInit();
            this.gb_Detail.ResumeLayout(false);
            this.gb_Detail.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Returns to the grid pair without reloading, so the grids keep their rows and the current
        /// route.
        /// </summary>
        private void btn_Close_Click(object sender, EventArgs e)
        {
            gb_Detail.Visible = false;
            gb_pair.Visible = true;
        }
    }
}
