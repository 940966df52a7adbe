using System.ComponentModel;
using System.Windows.Forms;

namespace CleanPortalCollections {
    public partial class PortalCollectionsClean {
        private IContainer components = null;
        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent() {
            this.btn_Proceed = new System.Windows.Forms.Button();
            this.pb_Clients = new System.Windows.Forms.ProgressBar();
            this.pb_Samples = new System.Windows.Forms.ProgressBar();
            this.lbl_ProcessComplete = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btn_Proceed
            // 
            this.btn_Proceed.Location = new System.Drawing.Point(649, 36);
            this.btn_Proceed.Name = "btn_Proceed";
            this.btn_Proceed.Size = new System.Drawing.Size(75, 23);
            this.btn_Proceed.TabIndex = 0;
            this.btn_Proceed.Text = "Proceed";
            this.btn_Proceed.UseVisualStyleBackColor = true;
            this.btn_Proceed.Click += new System.EventHandler(this.btn_Proceed_Click);
            // 
            // pb_Clients
            // 
            this.pb_Clients.Location = new System.Drawing.Point(26, 70);
            this.pb_Clients.Name = "pb_Clients";
            this.pb_Clients.Size = new System.Drawing.Size(698, 16);
            this.pb_Clients.TabIndex = 1;
            // 
            // pb_Samples
            // 
            this.pb_Samples.Location = new System.Drawing.Point(26, 92);
            this.pb_Samples.Name = "pb_Samples";
            this.pb_Samples.Size = new System.Drawing.Size(698, 16);
            this.pb_Samples.TabIndex = 2;
            // 
            // lbl_ProcessComplete
            // 
            this.lbl_ProcessComplete.AutoSize = true;
            this.lbl_ProcessComplete.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_ProcessComplete.ForeColor = System.Drawing.Color.Green;
            this.lbl_ProcessComplete.Location = new System.Drawing.Point(43, 44);
            this.lbl_ProcessComplete.Name = "lbl_ProcessComplete";
            this.lbl_ProcessComplete.Size = new System.Drawing.Size(190, 13);
            this.lbl_ProcessComplete.TabIndex = 3;
            this.lbl_ProcessComplete.Text = "Process Completed Successfully";
            this.lbl_ProcessComplete.Visible = false;
            // 
            // PortalCollectionsClean
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.lbl_ProcessComplete);
            this.Controls.Add(this.pb_Samples);
            this.Controls.Add(this.pb_Clients);
            this.Controls.Add(this.btn_Proceed);
            this.Name = "PortalCollectionsClean";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Form1";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        private Button btn_Proceed;
        private ProgressBar pb_Clients;
        private ProgressBar pb_Samples;
        private Label lbl_ProcessComplete;
    }
}
