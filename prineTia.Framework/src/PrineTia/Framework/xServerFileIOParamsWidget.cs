/*
 * Edits the settings of a file-based connector: the left column covers the inbound folder, name
 * and extension patterns, polling period and VT/FS removal, and the right column covers the
 * outbound folder, name, extension and VT/FS appending. The constructor builds the controls, fills
 * both yes/no combos and attaches tooltips. setParams and getParams pass the whole panel to one
 * xParamItems instance, so that one object both loads values into the controls and reads them
 * back. The browse buttons only write into the path boxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace prineTia.Framework
{
    public class xServerFileIOParamsWidget : UserControl
    {
        /// <summary>
        /// Created once per panel and shared by the constructor, setParams and getParams.
        /// </summary>
        xParamItems xparma;

        private TextBox tb_FileIoExtIn;
        private TextBox tb_FileIoNameIn;
        private Button btn_browse;
        private TextBox tb_FileIoPathIn;
        private Label label36;
        private Label lbl_FixedFileIoName;
        private Label label34;
        private Label label1;
        private TextBox tb_Polling;
        private Label label2;
        private Label label16;
        private ComboBox cb_VTRemove;
        private Label label11;
        private ComboBox cb_VTAppend;
        private TextBox tb_FileOutPath;
        private TextBox tb_FileIoExtOut;
        private Label label7;
        private Label label5;
        private TextBox tb_FileIoNameOut;
        private Label label6;
        private Label label13;
        private Label label14;
        private Button btn_BrowsForOutput;
        private ToolTip toolTip;
        private IContainer components = null;

        public xServerFileIOParamsWidget()
        {
            // Must run first, because every control field is null until it has been built here.
            InitializeComponent();
            xparma = new xParamItems();


            // Each combo gets its own list from buildCB. Two combos bound to one list object would
            // share a currency manager and change together when either selection moves. Setting
            // SelectedIndex to 0 throws if xTrueFalse is empty.
            cb_VTRemove.DataSource = buildCB(xparma.xTrueFalse);
            cb_VTRemove.SelectedIndex = 0;
            cb_VTAppend.DataSource = buildCB(xparma.xTrueFalse);
            cb_VTAppend.SelectedIndex = 0;

            toolTip.SetToolTip(tb_FileOutPath, "The path to the Folder where results will be written");
            toolTip.SetToolTip(tb_FileIoNameOut, "File name can be specified as:\r\n1. a text string (Note: All files will be written with the same name!  This is generally never used)  \r\n2. an '*'.  If specified as an '*', prineTia will create a File Name in the form of 'yyMMddHHmmssff'");
            toolTip.SetToolTip(tb_FileIoExtOut, "File extension can be specified as:\r\n1. as a text string (do not include a '.'),  If specified as a string, all files will have this as an extension.  or\r\n2. as '*'. If specified as an '*', prineTia will create a File Extension lf 'txt'");
            toolTip.SetToolTip(cb_VTAppend, "Indicates if a VT FS should be appended to the File");

            toolTip.SetToolTip(tb_FileIoPathIn, "The path to the Folder where prineTia will pick up orders");
            toolTip.SetToolTip(tb_FileIoNameIn, "File name can be specified as:\r\n1. a text string (Note: prineTia will only look for Files with this name.  This is generally never used)  \r\n2. an '*'.  If specified as an '*', prineTia will find any files on the SFTP server regardless of name.");
            toolTip.SetToolTip(tb_FileIoExtIn, "File extension can be specified as:\r\n1. as a text string (do not include a '.'),  If specified as a string, only files with this as an extension will be picked up.  or\r\n2. as '*'. If specified as an '*', prineTia will pick up all files with this extension (matching the File Name specified)");
            toolTip.SetToolTip(cb_VTRemove, "Most Vendors do not include an VT or FS in files.\r\nprineTia automatically appends the VT FS to the files it reads.  If the file has a VT/FS, set to remove");
            toolTip.SetToolTip(tb_Polling, "If this device is obtaining,\r\nHow frequently should prineTia check for files. (Note: Setting this to -1 will disable polling");

        }

        /// <summary>
        /// Passes the panel itself to xparma, which relies on the controls already existing; the
        /// constructor ensures that.
        /// </summary>
        public void setParams(xParamDictionary param)
        {
            xparma.setParams(param, this);
        }

        public xParamDictionary getParams()
        {
            return xparma.getParams(this);
        }

        /// <summary>
        /// The text is replaced only when the user confirms, so cancelling keeps the current input
        /// path.
        /// </summary>
        private void btn_browse_Click(object sender, EventArgs e)
        {
            var dlg = new FolderBrowserDialog();
            dlg.Description = "Input Directory Path";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                tb_FileIoPathIn.Text = dlg.SelectedPath;
            }
        }

        private void btn_BrowsForOutput_Click(object sender, EventArgs e)
        {
            var dlg = new FolderBrowserDialog();
            dlg.Description = "Output Directory Path";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                tb_FileOutPath.Text = dlg.SelectedPath;
            }
        }


        /// <summary>
        /// Copies the array into a new list on each call, so two entries give a fresh two-item
        /// list, and an empty array gives an empty list.
        /// </summary>
        private List<String> buildCB(string[] items)
        {
            List<String> retVal = new List<string>();
            foreach (String item in items)
                retVal.Add(item);

            return retVal;
        }

        /// <summary>
        /// The tooltip was created inside components, so disposing components frees it before the
        /// base control disposes its children.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Inbound controls sit at x 106 and outbound ones at x 397. Input controls carry Tag
        /// strings such as file_unc and fileout_unc, which differ between the two directions.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.tb_FileIoExtIn = new TextBox();
            this.tb_FileIoNameIn = new TextBox();
            this.btn_browse = new Button();
            this.tb_FileIoPathIn = new TextBox();
            this.label36 = new Label();
            this.lbl_FixedFileIoName = new Label();
            this.label34 = new Label();
            this.label1 = new Label();
            this.tb_Polling = new TextBox();
            this.label2 = new Label();
            this.label16 = new Label();
            this.cb_VTRemove = new ComboBox();
            this.label11 = new Label();
            this.cb_VTAppend = new ComboBox();
            this.tb_FileOutPath = new TextBox();
            this.tb_FileIoExtOut = new TextBox();
            this.label7 = new Label();
            this.label5 = new Label();
            this.tb_FileIoNameOut = new TextBox();
            this.label6 = new Label();
            this.label13 = new Label();
            this.label14 = new Label();
            this.btn_BrowsForOutput = new Button();
            this.toolTip = new ToolTip(this.components);
            this.SuspendLayout();
            // 
            // tb_FileIoExtIn
            // 
            this.tb_FileIoExtIn.Location = new Point(106, 161);
            this.tb_FileIoExtIn.Name = "tb_FileIoExtIn";
            this.tb_FileIoExtIn.Size = new Size(76, 20);
            this.tb_FileIoExtIn.TabIndex = 16;
            this.tb_FileIoExtIn.Tag = "file_ext";
            // 
            // tb_FileIoNameIn
            // 
            this.tb_FileIoNameIn.Location = new Point(106, 135);
            this.tb_FileIoNameIn.Name = "tb_FileIoNameIn";
            this.tb_FileIoNameIn.Size = new Size(100, 20);
            this.tb_FileIoNameIn.TabIndex = 15;
            this.tb_FileIoNameIn.Tag = "file_name";
            // 
            // btn_browse
            // 
            this.btn_browse.Location = new Point(106, 60);
            this.btn_browse.Name = "btn_browse";
            this.btn_browse.Size = new Size(143, 23);
            this.btn_browse.TabIndex = 14;
            this.btn_browse.Text = "Browse for Input";
            this.btn_browse.UseVisualStyleBackColor = true;
            this.btn_browse.Click += new EventHandler(this.btn_browse_Click);
            // 
            // tb_FileIoPathIn
            // 
            this.tb_FileIoPathIn.Location = new Point(106, 109);
            this.tb_FileIoPathIn.Name = "tb_FileIoPathIn";
            this.tb_FileIoPathIn.Size = new Size(171, 20);
            this.tb_FileIoPathIn.TabIndex = 13;
            this.tb_FileIoPathIn.Tag = "file_unc";
            // 
            // label36
            // 
            this.label36.AutoSize = true;
            this.label36.Location = new Point(59, 164);
            this.label36.Name = "label36";
            this.label36.Size = new Size(41, 13);
            this.label36.TabIndex = 12;
            this.label36.Text = "File Ext";
            // 
            // lbl_FixedFileIoName
            // 
            this.lbl_FixedFileIoName.AutoSize = true;
            this.lbl_FixedFileIoName.Location = new Point(46, 138);
            this.lbl_FixedFileIoName.Name = "lbl_FixedFileIoName";
            this.lbl_FixedFileIoName.Size = new Size(54, 13);
            this.lbl_FixedFileIoName.TabIndex = 11;
            this.lbl_FixedFileIoName.Text = "File Name";
            // 
            // label34
            // 
            this.label34.AutoSize = true;
            this.label34.Location = new Point(44, 112);
            this.label34.Name = "label34";
            this.label34.Size = new Size(56, 13);
            this.label34.TabIndex = 10;
            this.label34.Text = "Input Path";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(18, 225);
            this.label1.Name = "label1";
            this.label1.Size = new Size(103, 13);
            this.label1.TabIndex = 17;
            this.label1.Text = "Check for files every";
            // 
            // tb_Polling
            // 
            this.tb_Polling.Location = new Point(127, 222);
            this.tb_Polling.Name = "tb_Polling";
            this.tb_Polling.Size = new Size(40, 20);
            this.tb_Polling.TabIndex = 18;
            this.tb_Polling.Tag = "polling_period";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(173, 225);
            this.label2.Name = "label2";
            this.label2.Size = new Size(49, 13);
            this.label2.TabIndex = 19;
            this.label2.Text = "Seconds";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new Point(18, 190);
            this.label16.Name = "label16";
            this.label16.Size = new Size(82, 13);
            this.label16.TabIndex = 39;
            this.label16.Text = "Remove VT/FS";
            // 
            // cb_VTRemove
            // 
            this.cb_VTRemove.FormattingEnabled = true;
            this.cb_VTRemove.Location = new Point(106, 187);
            this.cb_VTRemove.Name = "cb_VTRemove";
            this.cb_VTRemove.Size = new Size(82, 21);
            this.cb_VTRemove.TabIndex = 40;
            this.cb_VTRemove.Tag = "file_vtfs";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label11.Location = new Point(309, 190);
            this.label11.Name = "label11";
            this.label11.Size = new Size(74, 13);
            this.label11.TabIndex = 48;
            this.label11.Text = "Append VTFS";
            // 
            // cb_VTAppend
            // 
            this.cb_VTAppend.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.cb_VTAppend.FormattingEnabled = true;
            this.cb_VTAppend.Location = new Point(397, 187);
            this.cb_VTAppend.Name = "cb_VTAppend";
            this.cb_VTAppend.Size = new Size(94, 21);
            this.cb_VTAppend.TabIndex = 47;
            this.cb_VTAppend.Tag = "fileout_vtfs";
            // 
            // tb_FileOutPath
            // 
            this.tb_FileOutPath.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.tb_FileOutPath.Location = new Point(397, 109);
            this.tb_FileOutPath.Name = "tb_FileOutPath";
            this.tb_FileOutPath.Size = new Size(174, 20);
            this.tb_FileOutPath.TabIndex = 42;
            this.tb_FileOutPath.Tag = "fileout_unc";
            // 
            // tb_FileIoExtOut
            // 
            this.tb_FileIoExtOut.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.tb_FileIoExtOut.Location = new Point(397, 161);
            this.tb_FileIoExtOut.Name = "tb_FileIoExtOut";
            this.tb_FileIoExtOut.Size = new Size(100, 20);
            this.tb_FileIoExtOut.TabIndex = 46;
            this.tb_FileIoExtOut.Tag = "fileout_ext";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new Point(345, 164);
            this.label7.Name = "label7";
            this.label7.Size = new Size(41, 13);
            this.label7.TabIndex = 45;
            this.label7.Text = "File Ext";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new Point(342, 112);
            this.label5.Name = "label5";
            this.label5.Size = new Size(49, 13);
            this.label5.TabIndex = 41;
            this.label5.Text = "Out Path";
            // 
            // tb_FileIoNameOut
            // 
            this.tb_FileIoNameOut.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.tb_FileIoNameOut.Location = new Point(397, 135);
            this.tb_FileIoNameOut.Name = "tb_FileIoNameOut";
            this.tb_FileIoNameOut.Size = new Size(144, 20);
            this.tb_FileIoNameOut.TabIndex = 44;
            this.tb_FileIoNameOut.Tag = "fileout_name";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new Point(337, 138);
            this.label6.Name = "label6";
            this.label6.Size = new Size(54, 13);
            this.label6.TabIndex = 43;
            this.label6.Text = "File Name";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label13.Location = new Point(103, 86);
            this.label13.Name = "label13";
            this.label13.Size = new Size(125, 13);
            this.label13.TabIndex = 49;
            this.label13.Text = "In Bound Parameters";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label14.Location = new Point(394, 86);
            this.label14.Name = "label14";
            this.label14.Size = new Size(134, 13);
            this.label14.TabIndex = 50;
            this.label14.Text = "Out Bound Parameters";
            // 
            // btn_BrowsForOutput
            // 
            this.btn_BrowsForOutput.Location = new Point(397, 60);
            this.btn_BrowsForOutput.Name = "btn_BrowsForOutput";
            this.btn_BrowsForOutput.Size = new Size(131, 23);
            this.btn_BrowsForOutput.TabIndex = 51;
            this.btn_BrowsForOutput.Text = "Browse for Output";
            this.btn_BrowsForOutput.UseVisualStyleBackColor = true;
            this.btn_BrowsForOutput.Click += new EventHandler(this.btn_BrowsForOutput_Click);
            // 
            // toolTip
            // 
            this.toolTip.AutoPopDelay = 10000;
            this.toolTip.InitialDelay = 100;
            this.toolTip.IsBalloon = true;
            this.toolTip.ReshowDelay = 100;
            this.toolTip.ShowAlways = true;
            // 
            // xServerFileIOParamsWidget
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.btn_BrowsForOutput);
            this.Controls.Add(this.label14);
            this.Controls.Add(this.label13);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.cb_VTAppend);
            this.Controls.Add(this.tb_FileOutPath);
            this.Controls.Add(this.tb_FileIoExtOut);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.tb_FileIoNameOut);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.cb_VTRemove);
            this.Controls.Add(this.label16);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tb_Polling);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tb_FileIoExtIn);
            this.Controls.Add(this.tb_FileIoNameIn);
            this.Controls.Add(this.btn_browse);
            this.Controls.Add(this.tb_FileIoPathIn);
            this.Controls.Add(this.label36);
            this.Controls.Add(this.lbl_FixedFileIoName);
            this.Controls.Add(this.label34);
            this.Name = "xServerFileIOParamsWidget";
            this.Size = new Size(604, 265);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
