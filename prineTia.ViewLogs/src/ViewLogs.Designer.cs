namespace prineTia.ViewLogs
{
    partial class ViewLogs
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private C1.Win.C1FlexGrid.C1FlexGrid fg_queue;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RichTextBox rtb_Data;
        private System.Windows.Forms.Label lbl_fgTitle;
        private xWidgets.GenericComboBoxEx gcb_Selections;
        private System.Windows.Forms.Button btn_ClearLog;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        private System.Windows.Forms.GroupBox gb_AuditLogSearch;
        private System.Windows.Forms.Button btn_AuditSearch;
        private System.Windows.Forms.TextBox tb_AuditSearch;
        private System.Windows.Forms.RadioButton rb_ByName;
        private System.Windows.Forms.RadioButton rb_BySampleId;
        private System.Windows.Forms.RadioButton rb_ByMrn;
        private System.Windows.Forms.Button btn_ExitAuditLog;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.fg_queue = new C1.Win.C1FlexGrid.C1FlexGrid();
            this.label1 = new System.Windows.Forms.Label();
            this.rtb_Data = new System.Windows.Forms.RichTextBox();
            this.lbl_fgTitle = new System.Windows.Forms.Label();
            this.gcb_Selections = new xWidgets.GenericComboBoxEx();
            this.btn_ClearLog = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.gb_AuditLogSearch = new System.Windows.Forms.GroupBox();
            this.rb_ByMrn = new System.Windows.Forms.RadioButton();
            this.rb_BySampleId = new System.Windows.Forms.RadioButton();
            this.rb_ByName = new System.Windows.Forms.RadioButton();
            this.tb_AuditSearch = new System.Windows.Forms.TextBox();
            this.btn_AuditSearch = new System.Windows.Forms.Button();
            this.btn_ExitAuditLog = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.fg_queue)).BeginInit();
            this.gb_AuditLogSearch.SuspendLayout();
            this.SuspendLayout();
            // 
            // fg_queue
            // 
            this.fg_queue.ColumnInfo = "10,1,0,0,0,95,Columns:0{Visible:False;}\t";
            this.fg_queue.Location = new System.Drawing.Point(36, 226);
            this.fg_queue.Name = "fg_queue";
            this.fg_queue.Rows.DefaultSize = 19;
            this.fg_queue.Size = new System.Drawing.Size(380, 491);
            this.fg_queue.TabIndex = 2;
            this.fg_queue.MouseUp += new System.Windows.Forms.MouseEventHandler(this.fg_queue_MouseUp);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(31, 17);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(99, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Select Log to View:";
            // 
            // rtb_Data
            // 
            this.rtb_Data.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rtb_Data.Location = new System.Drawing.Point(422, 226);
            this.rtb_Data.Name = "rtb_Data";
            this.rtb_Data.Size = new System.Drawing.Size(571, 491);
            this.rtb_Data.TabIndex = 5;
            this.rtb_Data.Text = "";
            this.rtb_Data.Visible = false;
            // 
            // lbl_fgTitle
            // 
            this.lbl_fgTitle.AutoSize = true;
            this.lbl_fgTitle.Location = new System.Drawing.Point(33, 210);
            this.lbl_fgTitle.Name = "lbl_fgTitle";
            this.lbl_fgTitle.Size = new System.Drawing.Size(185, 13);
            this.lbl_fgTitle.TabIndex = 6;
            this.lbl_fgTitle.Text = "Select a Row to view the actual data.";
            // 
            // gcb_Selections
            // 
            this.gcb_Selections.CodeWidth = 0;
            this.gcb_Selections.DisplayMember = "Text";
            this.gcb_Selections.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.gcb_Selections.FormattingEnabled = true;
            this.gcb_Selections.ItemHeight = 14;
            this.gcb_Selections.Location = new System.Drawing.Point(137, 15);
            this.gcb_Selections.Name = "gcb_Selections";
            this.gcb_Selections.NameWidth = 0;
            this.gcb_Selections.SelectedRow = null;
            this.gcb_Selections.Size = new System.Drawing.Size(670, 20);
            this.gcb_Selections.Style = DevComponents.DotNetBar.eDotNetBarStyle.OfficeMobile2014;
            this.gcb_Selections.TabIndex = 8;
            this.gcb_Selections.SelectedIndexChanged += new System.EventHandler(this.gcb_Selections_SelectedIndexChanged);
            this.gcb_Selections.DropDownClosed += new System.EventHandler(this.gcb_Selections_DropDownClosed);
            // 
            // btn_ClearLog
            // 
            this.btn_ClearLog.Location = new System.Drawing.Point(34, 55);
            this.btn_ClearLog.Name = "btn_ClearLog";
            this.btn_ClearLog.Size = new System.Drawing.Size(145, 23);
            this.btn_ClearLog.TabIndex = 9;
            this.btn_ClearLog.Text = "Clear Selected Log";
            this.btn_ClearLog.UseVisualStyleBackColor = true;
            this.btn_ClearLog.Visible = false;
            this.btn_ClearLog.Click += new System.EventHandler(this.btn_ClearLog_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(185, 55);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(808, 23);
            this.progressBar1.TabIndex = 10;
            this.progressBar1.Visible = false;
            // 
            // gb_AuditLogSearch
            // 
            this.gb_AuditLogSearch.Controls.Add(this.btn_ExitAuditLog);
            this.gb_AuditLogSearch.Controls.Add(this.btn_AuditSearch);
            this.gb_AuditLogSearch.Controls.Add(this.tb_AuditSearch);
            this.gb_AuditLogSearch.Controls.Add(this.rb_ByName);
            this.gb_AuditLogSearch.Controls.Add(this.rb_BySampleId);
            this.gb_AuditLogSearch.Controls.Add(this.rb_ByMrn);
            this.gb_AuditLogSearch.Location = new System.Drawing.Point(34, 107);
            this.gb_AuditLogSearch.Name = "gb_AuditLogSearch";
            this.gb_AuditLogSearch.Size = new System.Drawing.Size(393, 79);
            this.gb_AuditLogSearch.TabIndex = 11;
            this.gb_AuditLogSearch.TabStop = false;
            this.gb_AuditLogSearch.Text = "Audit Log Search";
            // 
            // rb_ByMrn
            // 
            this.rb_ByMrn.AutoSize = true;
            this.rb_ByMrn.Location = new System.Drawing.Point(19, 19);
            this.rb_ByMrn.Name = "rb_ByMrn";
            this.rb_ByMrn.Size = new System.Drawing.Size(64, 17);
            this.rb_ByMrn.TabIndex = 0;
            this.rb_ByMrn.TabStop = true;
            this.rb_ByMrn.Text = "By NRN";
            this.rb_ByMrn.UseVisualStyleBackColor = true;
            // 
            // rb_BySampleId
            // 
            this.rb_BySampleId.AutoSize = true;
            this.rb_BySampleId.Location = new System.Drawing.Point(89, 19);
            this.rb_BySampleId.Name = "rb_BySampleId";
            this.rb_BySampleId.Size = new System.Drawing.Size(84, 17);
            this.rb_BySampleId.TabIndex = 1;
            this.rb_BySampleId.TabStop = true;
            this.rb_BySampleId.Text = "By SampleId";
            this.rb_BySampleId.UseVisualStyleBackColor = true;
            // 
            // rb_ByName
            // 
            this.rb_ByName.AutoSize = true;
            this.rb_ByName.Location = new System.Drawing.Point(179, 19);
            this.rb_ByName.Name = "rb_ByName";
            this.rb_ByName.Size = new System.Drawing.Size(68, 17);
            this.rb_ByName.TabIndex = 2;
            this.rb_ByName.TabStop = true;
            this.rb_ByName.Text = "By Name";
            this.rb_ByName.UseVisualStyleBackColor = true;
            // 
            // tb_AuditSearch
            // 
            this.tb_AuditSearch.Location = new System.Drawing.Point(19, 53);
            this.tb_AuditSearch.Name = "tb_AuditSearch";
            this.tb_AuditSearch.Size = new System.Drawing.Size(223, 20);
            this.tb_AuditSearch.TabIndex = 3;
            // 
            // btn_AuditSearch
            // 
            this.btn_AuditSearch.Location = new System.Drawing.Point(307, 19);
            this.btn_AuditSearch.Name = "btn_AuditSearch";
            this.btn_AuditSearch.Size = new System.Drawing.Size(75, 23);
            this.btn_AuditSearch.TabIndex = 4;
            this.btn_AuditSearch.Text = "Search";
            this.btn_AuditSearch.UseVisualStyleBackColor = true;
            this.btn_AuditSearch.Click += new System.EventHandler(this.btn_AuditSearch_Click);
            // 
            // btn_ExitAuditLog
            // 
            this.btn_ExitAuditLog.Location = new System.Drawing.Point(307, 48);
            this.btn_ExitAuditLog.Name = "btn_ExitAuditLog";
            this.btn_ExitAuditLog.Size = new System.Drawing.Size(75, 23);
            this.btn_ExitAuditLog.TabIndex = 5;
            this.btn_ExitAuditLog.Text = "Clear";
            this.btn_ExitAuditLog.UseVisualStyleBackColor = true;
            this.btn_ExitAuditLog.Click += new System.EventHandler(this.btn_ExitAuditLog_Click);
            // 
            // ViewLogs
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1008, 729);
            this.Controls.Add(this.gb_AuditLogSearch);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.btn_ClearLog);
            this.Controls.Add(this.gcb_Selections);
            this.Controls.Add(this.lbl_fgTitle);
            this.Controls.Add(this.rtb_Data);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.fg_queue);
            this.Name = "ViewLogs";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "prineTia Audit Viewer";
            ((System.ComponentModel.ISupportInitialize)(this.fg_queue)).EndInit();
            this.gb_AuditLogSearch.ResumeLayout(false);
            this.gb_AuditLogSearch.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
