/*
 * Provides a WinForms user control for file output settings: output folder, file name, extension
 * and optional network credentials. It passes itself to an xParamItems helper to load and collect
 * values, and each input is tagged with a key such as "file_unc". The credentials group is shown
 * only while the network checkbox is checked, and both the checkbox handler and setParams apply
 * that rule.
 */
using System;
using System.Data.Common;
using System.Windows.Forms;
using System.IO;


namespace prineTia.Framework
{
    public class xClientFileIOParamsWidget : UserControl
    {
        #region Initialize Component
        private System.ComponentModel.IContainer components = null;
        private TextBox tb_FileIoExtOut;
        private TextBox tb_FileIoNameOut;
        private Button btn_browse;
        private TextBox tb_FileIoPathOut;
        private Label label36;
        private Label lbl_FixedFileIoName;
        private Label label34;
        private Label label1;
        private TextBox tb_Domain;
        private Label label2;
        private TextBox tb_UserName;
        private Label label3;
        private TextBox tb_Password;
        private CheckBox ckb_NetworkConnection;
        private GroupBox gb_Credentials;
        private ToolTip toolTip;
        /// <summary>
        /// The helper is created in the constructor after InitializeComponent, and setParams and
        /// getParams rely on it being set.
        /// </summary>
        private xParamItems xparma;
        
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
            this.tb_FileIoExtOut = new System.Windows.Forms.TextBox();
            this.tb_FileIoNameOut = new System.Windows.Forms.TextBox();
            this.btn_browse = new System.Windows.Forms.Button();
            this.tb_FileIoPathOut = new System.Windows.Forms.TextBox();
            this.label36 = new System.Windows.Forms.Label();
            this.lbl_FixedFileIoName = new System.Windows.Forms.Label();
            this.label34 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.tb_Domain = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tb_UserName = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tb_Password = new System.Windows.Forms.TextBox();
            this.ckb_NetworkConnection = new System.Windows.Forms.CheckBox();
            this.gb_Credentials = new System.Windows.Forms.GroupBox();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.gb_Credentials.SuspendLayout();
            this.SuspendLayout();
            // 
            // tb_FileIoExtOut
            // 
            this.tb_FileIoExtOut.Location = new System.Drawing.Point(286, 43);
            this.tb_FileIoExtOut.Name = "tb_FileIoExtOut";
            this.tb_FileIoExtOut.Size = new System.Drawing.Size(54, 20);
            this.tb_FileIoExtOut.TabIndex = 16;
            this.tb_FileIoExtOut.Tag = "file_ext";
            // 
            // tb_FileIoNameOut
            // 
            this.tb_FileIoNameOut.Location = new System.Drawing.Point(81, 43);
            this.tb_FileIoNameOut.Name = "tb_FileIoNameOut";
            this.tb_FileIoNameOut.Size = new System.Drawing.Size(152, 20);
            this.tb_FileIoNameOut.TabIndex = 15;
            this.tb_FileIoNameOut.Tag = "file_name";
            // 
            // btn_browse
            // 
            this.btn_browse.Location = new System.Drawing.Point(508, 15);
            this.btn_browse.Name = "btn_browse";
            this.btn_browse.Size = new System.Drawing.Size(75, 23);
            this.btn_browse.TabIndex = 14;
            this.btn_browse.Text = "Browse";
            this.btn_browse.UseVisualStyleBackColor = true;
            this.btn_browse.Click += new System.EventHandler(this.btn_browse_Click);
            // 
            // tb_FileIoPathOut
            // 
            this.tb_FileIoPathOut.Location = new System.Drawing.Point(81, 17);
            this.tb_FileIoPathOut.Name = "tb_FileIoPathOut";
            this.tb_FileIoPathOut.Size = new System.Drawing.Size(403, 20);
            this.tb_FileIoPathOut.TabIndex = 13;
            this.tb_FileIoPathOut.Tag = "file_unc";
            // 
            // label36
            // 
            this.label36.AutoSize = true;
            this.label36.Location = new System.Drawing.Point(239, 46);
            this.label36.Name = "label36";
            this.label36.Size = new System.Drawing.Size(41, 13);
            this.label36.TabIndex = 12;
            this.label36.Text = "File Ext";
            // 
            // lbl_FixedFileIoName
            // 
            this.lbl_FixedFileIoName.AutoSize = true;
            this.lbl_FixedFileIoName.Location = new System.Drawing.Point(21, 46);
            this.lbl_FixedFileIoName.Name = "lbl_FixedFileIoName";
            this.lbl_FixedFileIoName.Size = new System.Drawing.Size(54, 13);
            this.lbl_FixedFileIoName.TabIndex = 11;
            this.lbl_FixedFileIoName.Text = "File Name";
            // 
            // label34
            // 
            this.label34.AutoSize = true;
            this.label34.Location = new System.Drawing.Point(11, 20);
            this.label34.Name = "label34";
            this.label34.Size = new System.Drawing.Size(64, 13);
            this.label34.TabIndex = 10;
            this.label34.Text = "Output Path";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(22, 31);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(43, 13);
            this.label1.TabIndex = 17;
            this.label1.Text = "Domain";
            // 
            // tb_Domain
            // 
            this.tb_Domain.Location = new System.Drawing.Point(71, 29);
            this.tb_Domain.Name = "tb_Domain";
            this.tb_Domain.Size = new System.Drawing.Size(100, 20);
            this.tb_Domain.TabIndex = 18;
            this.tb_Domain.Tag = "file_domain";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(205, 32);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(60, 13);
            this.label2.TabIndex = 19;
            this.label2.Text = "User Name";
            // 
            // tb_UserName
            // 
            this.tb_UserName.Location = new System.Drawing.Point(271, 29);
            this.tb_UserName.Name = "tb_UserName";
            this.tb_UserName.Size = new System.Drawing.Size(100, 20);
            this.tb_UserName.TabIndex = 20;
            this.tb_UserName.Tag = "user_name";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(384, 34);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 13);
            this.label3.TabIndex = 21;
            this.label3.Text = "Password";
            // 
            // tb_Password
            // 
            this.tb_Password.Location = new System.Drawing.Point(443, 29);
            this.tb_Password.Name = "tb_Password";
            this.tb_Password.PasswordChar = '*';
            this.tb_Password.Size = new System.Drawing.Size(100, 20);
            this.tb_Password.TabIndex = 22;
            this.tb_Password.Tag = "password";
            // 
            // ckb_NetworkConnection
            // 
            this.ckb_NetworkConnection.AutoSize = true;
            this.ckb_NetworkConnection.Location = new System.Drawing.Point(24, 76);
            this.ckb_NetworkConnection.Name = "ckb_NetworkConnection";
            this.ckb_NetworkConnection.Size = new System.Drawing.Size(275, 17);
            this.ckb_NetworkConnection.TabIndex = 23;
            this.ckb_NetworkConnection.Tag = "network_connection";
            this.ckb_NetworkConnection.Text = "This is a Network Drive requiring a Log in Credentials";
            this.ckb_NetworkConnection.UseVisualStyleBackColor = true;
            this.ckb_NetworkConnection.CheckedChanged += new System.EventHandler(this.ckb_NetworkConnection_CheckedChanged);
            // 
            // gb_Credentials
            // 
            this.gb_Credentials.Controls.Add(this.tb_Password);
            this.gb_Credentials.Controls.Add(this.label3);
            this.gb_Credentials.Controls.Add(this.tb_UserName);
            this.gb_Credentials.Controls.Add(this.label2);
            this.gb_Credentials.Controls.Add(this.tb_Domain);
            this.gb_Credentials.Controls.Add(this.label1);
            this.gb_Credentials.Location = new System.Drawing.Point(24, 99);
            this.gb_Credentials.Name = "gb_Credentials";
            this.gb_Credentials.Size = new System.Drawing.Size(567, 63);
            this.gb_Credentials.TabIndex = 24;
            this.gb_Credentials.TabStop = false;
            this.gb_Credentials.Text = "Network Credentials";
            // 
            // toolTip
            // 
            this.toolTip.AutoPopDelay = 10000;
            this.toolTip.InitialDelay = 100;
            this.toolTip.IsBalloon = true;
            this.toolTip.ReshowDelay = 100;
            this.toolTip.ShowAlways = true;
            // 
            // xClientFileIOParamsWidget
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.gb_Credentials);
            this.Controls.Add(this.ckb_NetworkConnection);
            this.Controls.Add(this.tb_FileIoExtOut);
            this.Controls.Add(this.tb_FileIoNameOut);
            this.Controls.Add(this.btn_browse);
            this.Controls.Add(this.tb_FileIoPathOut);
            this.Controls.Add(this.label36);
            this.Controls.Add(this.lbl_FixedFileIoName);
            this.Controls.Add(this.label34);
            this.Name = "xClientFileIOParamsWidget";
            this.Size = new System.Drawing.Size(604, 176);
            this.gb_Credentials.ResumeLayout(false);
            this.gb_Credentials.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        public xClientFileIOParamsWidget()
        {
            InitializeComponent();
            xparma = new xParamItems();
            toolTip.SetToolTip(tb_FileIoPathOut, "Full path to where the Output Files will be saved.");
            toolTip.SetToolTip(tb_FileIoNameOut, "File name can be specified as:\r\n1. a text string (Note: All files will be written with the same name!  This is generally never used)  \r\n2. an '*'.  If specified as an '*', xLab will create a File Name in the form of 'yyMMddHHmmssff'");
            toolTip.SetToolTip(tb_FileIoExtOut, "File extension can be specified as:\r\n1. as a text string (do not include a '.'),  If specified as a string, all files will have this as an extension.  or\r\n2. as '*'. If specified as an '*', xLab will create a File Extension lf 'Hl7'");
            toolTip.SetToolTip(ckb_NetworkConnection, "If the ouput is to be written to a Network Connected device that\r\nrequires Login Credentials, check this box and enter the Credentials below");
            toolTip.SetToolTip(tb_Domain, "You can specify the Domain, if any, separately or as part of the user name");
            toolTip.SetToolTip(tb_UserName, "Network User name");
            toolTip.SetToolTip(tb_Password, "Network Password");
        }
        public void setParams(xParamDictionary param)
        {
            xparma.setParams(param,this);
            // Setting Checked to the value it already holds raises no CheckedChanged event, so
            // loading an unchecked value would otherwise leave the credentials group visible, as
            // the designer leaves it.
            if (ckb_NetworkConnection.Checked)
                gb_Credentials.Visible = true;
            else
                gb_Credentials.Visible = false;
        }
        public xParamDictionary getParams()
        {
            return xparma.getParams(this);
        }
        private void btn_browse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();

            folderBrowserDialog.Description = "Directory where files will be saved";
            // Only OK copies the selected folder into the path box; cancelling leaves the existing
            // text as it is.
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                tb_FileIoPathOut.Text = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// This toggles the credentials group as the user clicks; setParams repeats the same rule
        /// for values it loads.
        /// </summary>
        private void ckb_NetworkConnection_CheckedChanged(object sender, EventArgs e)
        {
            if (ckb_NetworkConnection.Checked)
                gb_Credentials.Visible = true;
            else
                gb_Credentials.Visible = false;
        }

    }

}
