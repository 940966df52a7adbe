/*
 * Lists the log databases found in the engine's data folder in a drop-down, loads the chosen one
 * into a grid, and shows the raw content of a clicked entry. The constructor finds the folder from
 * a --db-path= argument or a default location. It then sorts each *.db file by name into a table
 * that is bound to the drop-down, with a placeholder at index 0. When the drop-down closes on a
 * real entry, that file is read into m_Queue, which the grid setup, the search handler and the
 * clear handler all share. Each grid row keeps its AuditQueEntry in a hidden "object" column,
 * which is how the click and search handlers get back to the record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using prineTia.Framework;
using xWidgets;

namespace prineTia.ViewLogs
{
    public partial class ViewLogs : Form, IProvideLoggerContext
    {
        /// <summary>
        /// Logger built from this form's context in the constructor; it is also passed to each
        /// DiskBackedSyncList created for a chosen log.
        /// </summary>
        public Logger gs_log;

        string dbName = string.Empty; 
        string dbPath = string.Empty; 
        /// <summary>
        /// Folder that is scanned for *.db files and holds prineTia.db; it comes from --db-path=
        /// when given, otherwise from the default under the common application-data folder.
        /// </summary>
        string m_prineTiaFolder = string.Empty;
        /// <summary>
        /// Backs the drop-down: row 0 is the &lt;Select&gt; placeholder, and each later row is one
        /// recognised log file with its full path.
        /// </summary>
        DataTable m_dtAudits = new DataTable();
        /// <summary>
        /// Entries of the currently selected log; it stays null until the drop-down is first closed
        /// on a real entry, and it is replaced on every later choice.
        /// </summary>
        DiskBackedSyncList<AuditQueEntry> m_Queue;

        ConfigDb m_db;

        /// <summary>
        /// Fixed values this form supplies through IProvideLoggerContext; the form itself is the
        /// context passed to the Logger.
        /// </summary>
        public string CallerName
        {
            get { return "xAudit"; }
        }

        public string LogDirectory
        {
            get { return "prineTia"; }
        }

        LL IProvideLoggerContext.MaxLogLevel
        {
            get { return LL.Error; }
        }

        /// <summary>
        /// Kind of log, decided from the file name in the constructor; None marks only the
        /// placeholder row, and DataAudit alone gets the patient columns and the search box.
        /// </summary>
        enum eAuditType
        {
            None,
            ErrorAudit,
            DataAudit,
            FileAudit
        }

        public ViewLogs(string[] args_)
        {
            InitializeComponent();

            gs_log = new Logger(this);
            m_db = null;
            // The match ignores case, because each argument is lowercased before the prefix test
            // and the constant is already lowercase.
            const string DBPATH = "--db-path=";

            foreach (string arg in args_)
            {
                if (arg.ToLower().StartsWith(DBPATH))
                {
                    // Only the first matching argument counts; for --db-path=C:\Logs\prineTia.db
                    // the name becomes prineTia.db and the directory becomes C:\Logs.
                    dbName = Path.GetFileName(arg.Substring(DBPATH.Length));
                    dbPath = Path.GetDirectoryName(arg.Substring(DBPATH.Length));
                    break;
                }
            }
            // With no such argument, or with one whose value has no directory part, the default
            // data folder is used.
            if (string.IsNullOrEmpty(dbPath))
            {
                m_prineTiaFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "prineTia");

            }
            else
            {
                m_prineTiaFolder = dbPath;
            }
            string dbFile = Path.Combine(m_prineTiaFolder, "prineTia.db");
            m_db = ConfigDb.OpenInstance(dbFile);
            // Only the top level of the folder is searched; the returned paths include the folder
            // and are stored as each row's Path.
            var files = Directory.GetFiles(m_prineTiaFolder, "*.db");
            m_dtAudits.Columns.Add("ID", typeof(int));
            m_dtAudits.Columns.Add("Name", typeof(string));
            m_dtAudits.Columns.Add("Module", typeof(string));
            m_dtAudits.Columns.Add("AuditType", typeof(eAuditType));
            m_dtAudits.Columns.Add("Path", typeof(string));

            // Placeholder at index 0, so nothing loads until the user picks a real log; the
            // drop-down handler returns early for this index.
            var dr = m_dtAudits.NewRow();
            dr["ID"] = 0;
            dr["Name"] = "<Select>";
            dr["AuditType"] = eAuditType.None;
            dr["Module"] = string.Empty;
            dr["Path"] = string.Empty;
            m_dtAudits.Rows.Add(dr);

            // IDs count up from 1 over recognised files only, so skipped files such as prineTia.db
            // leave no gaps.
            int nn = 0;
            foreach (string file in files)
            {
                // The tests run in this order on the lowercased path. Lab1-AuditErrors.db does not
                // contain -audit.db, because -audit is followed by errors, so it reaches the
                // second branch and becomes an Error Log whose Module is Lab1-AuditErrors.
                if (file.ToLower().Contains("-audit.db"))
                {
                    dr = m_dtAudits.NewRow();
                    dr["ID"] = ++nn;
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    dr["Module"] = fileName;
                    dr["Name"] = "Audit Log";
                    dr["AuditType"] = eAuditType.DataAudit;
                    dr["Path"] = file;
                    m_dtAudits.Rows.Add(dr);
                }
                else if (file.ToLower().Contains("-auditerrors"))
                {
                    dr = m_dtAudits.NewRow();
                    dr["ID"] = ++nn;
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    dr["Module"] = fileName;
                    dr["Name"] = "Error Log";
                    dr["AuditType"] = eAuditType.ErrorAudit;
                    dr["Path"] = file;
                    m_dtAudits.Rows.Add(dr);
                }
                else if (file.ToLower().Contains("-auditfile"))
                {
                    dr = m_dtAudits.NewRow();
                    dr["ID"] = ++nn;
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    dr["Module"] = fileName;
                    dr["Name"] = "File Audit";
                    dr["AuditType"] = eAuditType.FileAudit;
                    dr["Path"] = file;
                    m_dtAudits.Rows.Add(dr);
                }
            }

            var bsAudits = CreateBs(this.m_dtAudits);
            gcb_Selections.DataSource = bsAudits;
            gcb_Selections.DisplayMember = "Name";
            gcb_Selections.DropDownColumns = "Name,Module";
            gcb_Selections.DropDownColumnsHeaders = "Audit Type" + "\n\r" + "Interface";
            // Starts on the placeholder, so the grid and the search box stay hidden until a log is
            // chosen.
            gcb_Selections.SelectedIndex = 0;

            fg_queue.Visible = false;
            gb_AuditLogSearch.Visible = false;
        }

        /// <summary>
        /// Shows the raw content of the clicked entry; a MouseRow below 1 means the header or a
        /// spot outside the rows, and the handler returns without changing the text box.
        /// </summary>
        private void fg_queue_MouseUp(object sender, MouseEventArgs e)
        {
            int indx = fg_queue.MouseRow;
            if (indx < 1)
                return;
            // The hidden object column, filled in ConfigureFlecGrid, holds the entry itself.
            var aqe = (AuditQueEntry)fg_queue.Rows[indx]["object"];
            string data = string.Empty;
            PacketBuffer pb = new PacketBuffer();
            // ASTM and HL7 storage are serialised into the packet buffer, and the whole buffer is
            // read back as a string; plain text is taken as stored. Any other storage type leaves
            // data empty, so the box is simply cleared.
            switch (aqe.StorageType)
            {
                case AuditQueEntry.TypeStorage.storageAstm:
                    pb = aqe.StorageAstm.Serialize(pb);
                    data = pb.GetRangeCopyAsString(0, pb.Length);
                    break;
                case AuditQueEntry.TypeStorage.storageMessage:
                    pb = aqe.StorageHL7.Serialize(pb);
                    data = pb.GetRangeCopyAsString(0, pb.Length);
                    break;
                case AuditQueEntry.TypeStorage.storageText:
                    data = aqe.MessageText;
                    break;
            }
            data = data.Replace("\r", "\r\n");
            rtb_Data.Clear();
            rtb_Data.AppendText(data);
            rtb_Data.Visible = true;
        }

        /// <summary>
        /// Wraps the table in a new DataSet so it can be bound through DataMember. A DataTable can
        /// belong to only one DataSet, so this can be called once per table. DataMember is read
        /// after the Add, so it matches the name the table holds inside the set.
        /// </summary>
        public static BindingSource CreateBs(DataTable dt)
        {
            var ds_ = new DataSet("Audits");
            ds_.Tables.Add(dt);
            var bs_ = new BindingSource { DataSource = ds_, DataMember = dt.TableName };
            return bs_;
        }

        private void gcb_Selections_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds the grid for the chosen log type from m_Queue, which must already be read.
        /// Setting Rows.Count to 1 drops every earlier data row but keeps header row 0 for the
        /// captions.
        /// </summary>
        private void ConfigureFlecGrid(DataRow row_)
        {
            gb_AuditLogSearch.Visible = false;
            if ((eAuditType)row_["AuditType"] == eAuditType.DataAudit)
            {
                // Data audits get timestamp, record number, sample and patient columns; the object
                // column and the data column stay hidden, and the data column is not filled here.
                fg_queue.Cols.Count = 6;
                fg_queue.Rows.Count = 1;
                fg_queue.Cols[0].Name = "object";
                fg_queue.Cols[1].Name = "timestamp";
                fg_queue.Cols[2].Name = "mrn";
                fg_queue.Cols[3].Name = "sampleid";
                fg_queue.Cols[4].Name = "data";
                fg_queue.Cols[5].Name = "name";

                fg_queue.Rows[0]["timestamp"] = "Date Time";
                fg_queue.Rows[0]["mrn"] = "Mrn";
                fg_queue.Rows[0]["sampleid"] = "Accession";
                fg_queue.Rows[0]["name"] = "Patient";
                fg_queue.Rows[0]["data"] = "Message";
                fg_queue.Cols[0].Visible = false;
                fg_queue.Cols[4].Visible = false;

                // Only entries with a ContainerXwmType are listed; others stay in m_Queue but
                // never reach the grid.
                var records = m_Queue.Find(q => q.ContainerXwmType != null);
                foreach (var record in records)
                {
                    fg_queue.Rows.Add();
                    fg_queue.Rows[fg_queue.Rows.Count - 1]["object"] = record;
                    fg_queue.Rows[fg_queue.Rows.Count - 1]["timestamp"] = record.Timestamp;
                    fg_queue.Rows[fg_queue.Rows.Count - 1]["mrn"] = record.MedicalRecordNo;
                    fg_queue.Rows[fg_queue.Rows.Count - 1]["sampleid"] = record.SampleId;
                    fg_queue.Rows[fg_queue.Rows.Count - 1]["name"] = record.PatientName;
                }
                fg_queue.AutoSizeCols();
                fg_queue.AutoSizeRows();
                fg_queue.Visible = true;
                // The search box is shown only here; it is hidden at the top of the method for the
                // other log types, whose entries lack the patient columns it searches.
                gb_AuditLogSearch.Visible = true;
                btn_ClearLog.Visible = true;
            }
            else
            {
                // Error and file logs show just the time and the message text beside the hidden
                // object column.
                fg_queue.Cols.Count = 3;
                fg_queue.Rows.Count = 1;
                fg_queue.Cols[0].Name = "object";
                fg_queue.Cols[1].Name = "timestamp";
                fg_queue.Cols[2].Name = "data";

                fg_queue.Rows[0]["timestamp"] = "Date Time";
                fg_queue.Rows[0]["data"] = "Message";
                fg_queue.Cols[0].Visible = false;

                var records = m_Queue.Find(q => q.ContainerXwmType != null);
                foreach (var record in records)
                {
                    fg_queue.Rows.Add();
                    fg_queue.Rows[fg_queue.Rows.Count - 1]["object"] = record;
                    fg_queue.Rows[fg_queue.Rows.Count - 1]["timestamp"] = record.Timestamp;
                    fg_queue.Rows[fg_queue.Rows.Count - 1]["data"] = record.MessageText;
                }
                fg_queue.AutoSizeCols();
                fg_queue.Visible = true;
            }
        }

        /// <summary>
        /// Empties m_Queue one entry at a time and steps the progress bar once per removal, so the
        /// Maximum taken from Count beforehand is reached exactly. The button is visible only after
        /// a log has been loaded, so m_Queue is already set when this runs. The grid then keeps only
        /// its header row, like the emptied list.
        /// </summary>
        private void btn_ClearLog_Click(object sender, EventArgs e)
        {
            this.progressBar1.Minimum = 0;
            this.progressBar1.Maximum = m_Queue.Count;
            this.progressBar1.Value = 0;
            this.progressBar1.Visible = true;
            while (!m_Queue.isEmpty)
            {
                AuditQueEntry entry = m_Queue.Peek();
                m_Queue.Remove(entry);
                this.progressBar1.Value++;
            }
            this.progressBar1.Visible = false;
            fg_queue.Rows.Count = 1;
        }

        /// <summary>
        /// Loads the chosen log when the drop-down closes; index 0 is the placeholder and loads
        /// nothing.
        /// </summary>
        private void gcb_Selections_DropDownClosed(object sender, EventArgs e)
        {
            if (gcb_Selections.SelectedIndex == 0)
                return;
            // The grid, the clear button and the data box are hidden first, so content from the
            // previous log is not left showing.
            fg_queue.Visible = false;
            btn_ClearLog.Visible = false;
            rtb_Data.Visible = false;
            // A fresh list is built for every choice. The Path column already holds the path from
            // the folder scan, and when that path is rooted, Path.Combine returns it unchanged.
            m_Queue = new DiskBackedSyncList<AuditQueEntry>(gs_log, 
                Path.Combine(ConfigDb.Instance.DatabaseDir, gcb_Selections.SelectedRow.ToDbString("Path")));
            lbl_fgTitle.Text = "Reading Log File, please wait";
            this.Cursor = Cursors.WaitCursor;
            // The read runs on the UI thread, so the form blocks until it finishes; the wait
            // cursor is the only sign of progress.
            m_Queue.ReadFromDisk();
            this.Cursor = Cursors.Default;
            lbl_fgTitle.Text = "Select a Row to view the actual data.";
            ConfigureFlecGrid(gcb_Selections.SelectedRow);
            btn_ClearLog.Visible = true;
        }

        /// <summary>
        /// Hides every data row whose chosen field does not contain the search text, ignoring case
        /// by upper-casing both sides; matching rows are left as they are.
        /// </summary>
        private void btn_AuditSearch_Click(object sender, EventArgs e)
        {
            // Blank or whitespace-only text is refused before any row is touched.
            if (string.IsNullOrWhiteSpace(tb_AuditSearch.Text))
            {
                MessageBox.Show("Please enter what you want to search");
                return;
            }
 
            // Rows hidden by an earlier search stay hidden, so repeated searches narrow the list
            // until Clear shows all rows again. With no radio button checked, nothing changes.
            if (rb_ByMrn.Checked)
            {
                // Row 0 is the header, so the scan starts at 1.
                for (int rowIdx = 1; rowIdx < fg_queue.Rows.Count; rowIdx++)
                {
                    var entry = (AuditQueEntry)fg_queue.Rows[rowIdx]["object"];
                    if(entry.MedicalRecordNo.ToUpper().Contains(tb_AuditSearch.Text.ToUpper()))
                    {
                        continue;
                    }
                    fg_queue.Rows[rowIdx].Visible = false;
                }
            }
            else if (rb_BySampleId.Checked)
            {
                for (int rowIdx = 1; rowIdx < fg_queue.Rows.Count; rowIdx++)
                {
                    var entry = (AuditQueEntry)fg_queue.Rows[rowIdx]["object"];
                    if (entry.SampleId.ToUpper().Contains(tb_AuditSearch.Text.ToUpper()))
                    {
                        continue;
                    }
                    fg_queue.Rows[rowIdx].Visible = false;
                }
            }
            else if (rb_ByName.Checked)
            {
                for (int rowIdx = 1; rowIdx < fg_queue.Rows.Count; rowIdx++)
                {
                    var entry = (AuditQueEntry)fg_queue.Rows[rowIdx]["object"];
                    if (entry.PatientName.ToUpper().Contains(tb_AuditSearch.Text.ToUpper()))
                    {
                        continue;
                    }
                    fg_queue.Rows[rowIdx].Visible = false;
                }
            }
        }

        /// <summary>
        /// Clear button of the search box: makes every data row visible again, undoing all earlier
        /// searches.
        /// </summary>
        private void btn_ExitAuditLog_Click(object sender, EventArgs e)
        {
            for (int rowIdx = 1; rowIdx < fg_queue.Rows.Count; rowIdx++)
            {
                fg_queue.Rows[rowIdx].Visible = true;
            }
        }
    }
}
