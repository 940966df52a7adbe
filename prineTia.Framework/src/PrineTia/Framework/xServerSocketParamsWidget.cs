/*
 * Edits a listener connector's port number and log level. The constructor builds the controls and
 * then binds the log-level combo to xparma.xParamLogLevel. setParams and getParams pass the panel
 * itself to xparma to load and read back the values.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace prineTia.Framework
{
    public class xServerSocketParamsWidget : UserControl
    {
        xParamItems xparma;

        private ComboBox cb_SocketServerLogLevel;
        private Label label1;
        private TextBox tb_PortNo;
        private Label label2;
        private Label label3;
        private ToolTip toolTip;
        private IContainer components = null;

        public xServerSocketParamsWidget()
        {
            InitializeComponent();
            xparma = new xParamItems();

            // Setting DataSource replaces the fixed list of levels added by InitializeComponent,
            // so the bound collection decides which levels are shown.
            cb_SocketServerLogLevel.DataSource = xparma.xParamLogLevel;

            toolTip.SetToolTip(cb_SocketServerLogLevel, "Set the Log Level for this Connector.\r\nUnless you are resolving an issue (like an Instrument or Host) you should set the Connectors' Log Level to 'Info'");
            toolTip.SetToolTip(tb_PortNo, "Port Number prineTia is listening on");


        }

        public void setParams(xParamDictionary param)
        {
            xparma.setParams(param, this);
        }

        public xParamDictionary getParams()
        {
            return xparma.getParams(this);
        }

        /// <summary>
        /// The tooltip was created inside components, so disposing components also frees it.
        /// </summary>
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
            this.components = new Container();
            this.cb_SocketServerLogLevel = new ComboBox();
            this.label1 = new Label();
            this.tb_PortNo = new TextBox();
            this.label2 = new Label();
            this.label3 = new Label();
            this.toolTip = new ToolTip(this.components);
            this.SuspendLayout();
            // 
            // cb_SocketServerLogLevel
            // 
            this.cb_SocketServerLogLevel.FormattingEnabled = true;
            this.cb_SocketServerLogLevel.Items.AddRange(new object[] {
            "None",
            "Error",
            "Warning",
            "Info",
            "Debug",
            "Debug1",
            "Debug2",
            "Debug3",
            "Debug4",
            "Max"});
            this.cb_SocketServerLogLevel.Location = new Point(83, 55);
            this.cb_SocketServerLogLevel.Name = "cb_SocketServerLogLevel";
            this.cb_SocketServerLogLevel.Size = new Size(191, 21);
            this.cb_SocketServerLogLevel.TabIndex = 28;
            this.cb_SocketServerLogLevel.Tag = "log_level";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(17, 58);
            this.label1.Name = "label1";
            this.label1.Size = new Size(54, 13);
            this.label1.TabIndex = 27;
            this.label1.Text = "Log Level";
            // 
            // tb_PortNo
            // 
            this.tb_PortNo.Location = new Point(83, 29);
            this.tb_PortNo.Name = "tb_PortNo";
            this.tb_PortNo.Size = new Size(87, 20);
            this.tb_PortNo.TabIndex = 26;
            this.tb_PortNo.Tag = "port_number";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(20, 31);
            this.label2.Name = "label2";
            this.label2.Size = new Size(51, 13);
            this.label2.TabIndex = 25;
            this.label2.Text = "Host Port";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Verdana", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new Point(3, 0);
            this.label3.Name = "label3";
            this.label3.Size = new Size(74, 14);
            this.label3.TabIndex = 29;
            this.label3.Text = "Connector";
            // 
            // toolTip
            // 
            this.toolTip.AutoPopDelay = 10000;
            this.toolTip.InitialDelay = 100;
            this.toolTip.IsBalloon = true;
            this.toolTip.ReshowDelay = 100;
            this.toolTip.ShowAlways = true;
            // 
            // xServerSocketParamsWidget
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cb_SocketServerLogLevel);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tb_PortNo);
            this.Controls.Add(this.label2);
            this.Name = "xServerSocketParamsWidget";
            this.Size = new Size(604, 136);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
