namespace prineTia.Framework
{
    partial class xQuaritoCreateEditWidget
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
            this.gb_QUARITO = new System.Windows.Forms.GroupBox();
            this.lbl_Feedback = new System.Windows.Forms.Label();
            this.btn_Cancel = new System.Windows.Forms.Button();
            this.btn_Accept = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // gb_QUARITO
            // 
            this.gb_QUARITO.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.gb_QUARITO.Location = new System.Drawing.Point(1, 1);
            this.gb_QUARITO.Name = "gb_QUARITO";
            this.gb_QUARITO.Size = new System.Drawing.Size(604, 527);
            this.gb_QUARITO.TabIndex = 0;
            this.gb_QUARITO.TabStop = false;
            // 
            // lbl_Feedback
            // 
            this.lbl_Feedback.AutoSize = true;
            this.lbl_Feedback.Location = new System.Drawing.Point(108, 553);
            this.lbl_Feedback.Name = "lbl_Feedback";
            this.lbl_Feedback.Size = new System.Drawing.Size(35, 13);
            this.lbl_Feedback.TabIndex = 2;
            this.lbl_Feedback.Text = "label1";
            this.lbl_Feedback.Visible = false;
            // 
            // btn_Cancel
            // 
            this.btn_Cancel.Location = new System.Drawing.Point(3, 548);
            this.btn_Cancel.Name = "btn_Cancel";
            this.btn_Cancel.Size = new System.Drawing.Size(75, 23);
            this.btn_Cancel.TabIndex = 3;
            this.btn_Cancel.Text = "Cancel";
            this.btn_Cancel.UseVisualStyleBackColor = true;
            this.btn_Cancel.Click += new System.EventHandler(this.btn_Cancel_Click);
            // 
            // btn_Accept
            // 
            this.btn_Accept.Location = new System.Drawing.Point(528, 548);
            this.btn_Accept.Name = "btn_Accept";
            this.btn_Accept.Size = new System.Drawing.Size(75, 23);
            this.btn_Accept.TabIndex = 2;
            this.btn_Accept.Text = "Accept";
            this.btn_Accept.UseVisualStyleBackColor = true;
            this.btn_Accept.Click += new System.EventHandler(this.btn_Accept_Click);
            // 
            // xQuaritoCreateEditWidget
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.btn_Accept);
            this.Controls.Add(this.btn_Cancel);
            this.Controls.Add(this.lbl_Feedback);
            this.Controls.Add(this.gb_QUARITO);
            this.Name = "xQuaritoCreateEditWidget";
            this.Size = new System.Drawing.Size(606, 574);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.GroupBox gb_QUARITO;
        private System.Windows.Forms.Label lbl_Feedback;
        private System.Windows.Forms.Button btn_Cancel;
        private System.Windows.Forms.Button btn_Accept;
    }
}
