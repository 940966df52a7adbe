/*
 * Provides a WinForms user control for fax connector settings: log level, busy retry count, proxy
 * init timeout, stop mutex name and RPC server GUID. The designer code gives each input a default
 * text and a Tag key such as "retry_count". The constructor builds the controls first and then an
 * xParamItems helper, and setParams and getParams hand this control to that helper to load or
 * collect values.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Forms;

using prineTia.Framework;
namespace prineTia.Framework
{
    public class xClientFaxParamsWidget : UserControl
    {
        private xParamItems xparma;
        #region Initialize Component
        private System.ComponentModel.IContainer components = null;
        private ComboBox cb_LogLevel;
        private Label label3;
        private Label label1;
        private TextBox tb_ReTry;
        private Label label2;
        private TextBox tb_ProxyInit;
        private Label label4;
        private TextBox textBox1;
        private Label label5;
        private TextBox tb_RpcServerUid;
        private Label label6;
        private ToolTip toolTip;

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
            this.cb_LogLevel = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.tb_ReTry = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tb_ProxyInit = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.tb_RpcServerUid = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // cb_LogLevel
            // 
            this.cb_LogLevel.FormattingEnabled = true;
            this.cb_LogLevel.Items.AddRange(new object[] {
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
            this.cb_LogLevel.Location = new System.Drawing.Point(113, 15);
            this.cb_LogLevel.Name = "cb_LogLevel";
            this.cb_LogLevel.Size = new System.Drawing.Size(164, 21);
            this.cb_LogLevel.TabIndex = 37;
            this.cb_LogLevel.Tag = "log_level";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(53, 18);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(54, 13);
            this.label3.TabIndex = 38;
            this.label3.Text = "Log Level";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(11, 45);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(96, 13);
            this.label1.TabIndex = 39;
            this.label1.Text = "Busy Re-Try Count";
            // 
            // tb_ReTry
            // 
            this.tb_ReTry.Location = new System.Drawing.Point(113, 42);
            this.tb_ReTry.Name = "tb_ReTry";
            this.tb_ReTry.Size = new System.Drawing.Size(41, 20);
            this.tb_ReTry.TabIndex = 40;
            this.tb_ReTry.Tag = "retry_count";
            this.tb_ReTry.Text = "3";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(16, 133);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(91, 13);
            this.label2.TabIndex = 41;
            this.label2.Text = "Proxy Init Timeout";
            // 
            // tb_ProxyInit
            // 
            this.tb_ProxyInit.Location = new System.Drawing.Point(113, 130);
            this.tb_ProxyInit.Name = "tb_ProxyInit";
            this.tb_ProxyInit.Size = new System.Drawing.Size(41, 20);
            this.tb_ProxyInit.TabIndex = 42;
            this.tb_ProxyInit.Tag = "proxy_init_timeout";
            this.tb_ProxyInit.Text = "30";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(46, 159);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(61, 13);
            this.label4.TabIndex = 43;
            this.label4.Text = "Stop Mutex";
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(113, 156);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(341, 20);
            this.textBox1.TabIndex = 44;
            this.textBox1.Tag = "stop_mutex";
            this.textBox1.Text = "FaxManJr-proxy-mtx-FCBBDE39-D474-44B6-8B21-1230AA0664CC";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(21, 185);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(86, 13);
            this.label5.TabIndex = 45;
            this.label5.Text = "Rpc Server Guid";
            // 
            // tb_RpcServerUid
            // 
            this.tb_RpcServerUid.Location = new System.Drawing.Point(113, 182);
            this.tb_RpcServerUid.Name = "tb_RpcServerUid";
            this.tb_RpcServerUid.Size = new System.Drawing.Size(310, 20);
            this.tb_RpcServerUid.TabIndex = 46;
            this.tb_RpcServerUid.Tag = "rpc_server_uid";
            this.tb_RpcServerUid.Text = "{D112E70D-A065-4F25-96E1-4419ACB00C72}";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(72, 105);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(453, 13);
            this.label6.TabIndex = 47;
            this.label6.Text = "******** Below items should only be changed with Engineering Approval ********";
            // 
            // toolTip
            // 
            this.toolTip.AutoPopDelay = 10000;
            this.toolTip.InitialDelay = 100;
            this.toolTip.IsBalloon = true;
            this.toolTip.ReshowDelay = 100;
            this.toolTip.ShowAlways = true;
            // 
            // xClientFaxParamsWidget
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label6);
            this.Controls.Add(this.tb_RpcServerUid);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.tb_ProxyInit);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tb_ReTry);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cb_LogLevel);
            this.Name = "xClientFaxParamsWidget";
            this.Size = new System.Drawing.Size(604, 211);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        public xClientFaxParamsWidget()
        {
            InitializeComponent();
            xparma = new xParamItems();
            // This needs both InitializeComponent and xparma in place first; once bound, the list
            // shows xParamLogLevel instead of the items the designer added.
            cb_LogLevel.DataSource = xparma.xParamLogLevel;
            toolTip.SetToolTip(cb_LogLevel, "Set the Log Level for this Connector.\r\nUnless you are resolving an issue (like an Instrument or Host) you should set the Connectors' Log Level to 'Info'");
            toolTip.SetToolTip(tb_ReTry, "Number of times the Fax will re-try sending if it recieves a busy signal");
        }
        public void setParams(xParamDictionary param)
        {
            xparma.setParams(param, this);
        }
        public xParamDictionary getParams()
        {
            return xparma.getParams(this);
        }
    }
}
