namespace MigrateWsTo20
{
    partial class MigrateWs
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.gb_Migration = new System.Windows.Forms.GroupBox();
            this.ntb_DbPort = new xWidgets.numericTextBox();
            this.label24 = new System.Windows.Forms.Label();
            this.tb_Url = new System.Windows.Forms.TextBox();
            this.label23 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.btn_Next = new System.Windows.Forms.Button();
            this.btn_ConfirmationNext = new System.Windows.Forms.Button();
            this.btn_Cancel = new System.Windows.Forms.Button();
            this.Pb_Download = new System.Windows.Forms.ProgressBar();
            this.rtb_Progress = new System.Windows.Forms.RichTextBox();
            this.err = new System.Windows.Forms.ErrorProvider(this.components);
            this.btn_Done = new System.Windows.Forms.Button();
            this.gb_Migration.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.err)).BeginInit();
            this.SuspendLayout();
            // 
            // gb_Migration
            // 
            this.gb_Migration.Controls.Add(this.btn_Done);
            this.gb_Migration.Controls.Add(this.ntb_DbPort);
            this.gb_Migration.Controls.Add(this.label24);
            this.gb_Migration.Controls.Add(this.tb_Url);
            this.gb_Migration.Controls.Add(this.label23);
            this.gb_Migration.Controls.Add(this.label7);
            this.gb_Migration.Controls.Add(this.btn_Next);
            this.gb_Migration.Controls.Add(this.btn_ConfirmationNext);
            this.gb_Migration.Controls.Add(this.btn_Cancel);
            this.gb_Migration.Controls.Add(this.Pb_Download);
            this.gb_Migration.Location = new System.Drawing.Point(12, 12);
            this.gb_Migration.Name = "gb_Migration";
            this.gb_Migration.Size = new System.Drawing.Size(1018, 157);
            this.gb_Migration.TabIndex = 7;
            this.gb_Migration.TabStop = false;
            this.gb_Migration.Text = "xLab Migration";
            // 
            // ntb_DbPort
            // 
            this.ntb_DbPort.Location = new System.Drawing.Point(476, 64);
            this.ntb_DbPort.Maximum = 65535;
            this.ntb_DbPort.Name = "ntb_DbPort";
            this.ntb_DbPort.Size = new System.Drawing.Size(100, 20);
            this.ntb_DbPort.TabIndex = 101;
            this.ntb_DbPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(370, 67);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(91, 13);
            this.label24.TabIndex = 100;
            this.label24.Text = "QueryServer Port:";
            // 
            // tb_Url
            // 
            this.tb_Url.Location = new System.Drawing.Point(134, 64);
            this.tb_Url.Name = "tb_Url";
            this.tb_Url.Size = new System.Drawing.Size(213, 20);
            this.tb_Url.TabIndex = 98;
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(25, 67);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(94, 13);
            this.label23.TabIndex = 99;
            this.label23.Text = "QueryServer URL:";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(6, 16);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(682, 36);
            this.label7.TabIndex = 5;
            this.label7.Text = "This Migration Utility is to be used by authorized TorsaLor personnell only. \r\nIf you are not an AP-Vision Associate please Cancel and contact your  Support Associate.";
            // 
            // btn_Next
            // 
            this.btn_Next.Location = new System.Drawing.Point(927, 62);
            this.btn_Next.Name = "btn_Next";
            this.btn_Next.Size = new System.Drawing.Size(75, 23);
            this.btn_Next.TabIndex = 4;
            this.btn_Next.Text = "Next";
            this.btn_Next.UseVisualStyleBackColor = true;
            this.btn_Next.Visible = false;
            this.btn_Next.Click += new System.EventHandler(this.btn_Next_Click);
            // 
            // btn_ConfirmationNext
            // 
            this.btn_ConfirmationNext.Location = new System.Drawing.Point(603, 62);
            this.btn_ConfirmationNext.Name = "btn_ConfirmationNext";
            this.btn_ConfirmationNext.Size = new System.Drawing.Size(75, 23);
            this.btn_ConfirmationNext.TabIndex = 1;
            this.btn_ConfirmationNext.Text = "Confirm";
            this.btn_ConfirmationNext.UseVisualStyleBackColor = true;
            this.btn_ConfirmationNext.Click += new System.EventHandler(this.btn_ConfirmationNext_Click);
            // 
            // btn_Cancel
            // 
            this.btn_Cancel.Location = new System.Drawing.Point(9, 100);
            this.btn_Cancel.Name = "btn_Cancel";
            this.btn_Cancel.Size = new System.Drawing.Size(75, 23);
            this.btn_Cancel.TabIndex = 0;
            this.btn_Cancel.Text = "Cancel";
            this.btn_Cancel.UseVisualStyleBackColor = true;
            // 
            // Pb_Download
            // 
            this.Pb_Download.Location = new System.Drawing.Point(9, 129);
            this.Pb_Download.Name = "Pb_Download";
            this.Pb_Download.Size = new System.Drawing.Size(1002, 16);
            this.Pb_Download.TabIndex = 3;
            // 
            // rtb_Progress
            // 
            this.rtb_Progress.Location = new System.Drawing.Point(12, 175);
            this.rtb_Progress.Name = "rtb_Progress";
            this.rtb_Progress.Size = new System.Drawing.Size(1018, 465);
            this.rtb_Progress.TabIndex = 8;
            this.rtb_Progress.Text = "";
            // 
            // err
            // 
            this.err.ContainerControl = this;
            // 
            // btn_Done
            // 
            this.btn_Done.Location = new System.Drawing.Point(927, 91);
            this.btn_Done.Name = "btn_Done";
            this.btn_Done.Size = new System.Drawing.Size(75, 23);
            this.btn_Done.TabIndex = 102;
            this.btn_Done.Text = "Done";
            this.btn_Done.UseVisualStyleBackColor = true;
            this.btn_Done.Click += new System.EventHandler(this.btn_Done_Click);
            // 
            // MigrateWs
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1056, 693);
            this.Controls.Add(this.rtb_Progress);
            this.Controls.Add(this.gb_Migration);
            this.Name = "MigrateWs";
            this.Text = "Form1";
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.gb_Migration.ResumeLayout(false);
            this.gb_Migration.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.err)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.GroupBox gb_Migration;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Button btn_Next;
        private System.Windows.Forms.Button btn_ConfirmationNext;
        private System.Windows.Forms.Button btn_Cancel;
        private System.Windows.Forms.ProgressBar Pb_Download;
        private System.Windows.Forms.RichTextBox rtb_Progress;
        private xWidgets.numericTextBox ntb_DbPort;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.TextBox tb_Url;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.ErrorProvider err;
        private System.Windows.Forms.Button btn_Done;
    }
}
