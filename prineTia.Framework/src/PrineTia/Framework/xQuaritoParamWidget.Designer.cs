namespace prineTia.Framework
{
	partial class xQuaritoParamWidget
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
			this.tb_Description = new System.Windows.Forms.TextBox();
			this.tb_Name = new System.Windows.Forms.TextBox();
			this.label11 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.cb_LogLevel = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.cb_Connector = new System.Windows.Forms.ComboBox();
			this.tb_DeviceType = new System.Windows.Forms.TextBox();
			this.cb_Choices = new System.Windows.Forms.ComboBox();
			this.lbl_Parameters = new System.Windows.Forms.Label();
			this.lb_SingleChoice = new System.Windows.Forms.ListBox();
			this.lb_MultiChoice = new System.Windows.Forms.ListBox();
			this.tb_int = new System.Windows.Forms.TextBox();
			this.tb_Text = new System.Windows.Forms.TextBox();
			this.err = new System.Windows.Forms.ErrorProvider(this.components);
			this.label3 = new System.Windows.Forms.Label();
			this.tb_AuditSize = new System.Windows.Forms.TextBox();
			this.ckb_Persistent = new System.Windows.Forms.CheckBox();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.lbl_ItemDescription = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.err)).BeginInit();
			this.SuspendLayout();
			// 
			// tb_Description
			// 
			this.tb_Description.Location = new System.Drawing.Point(130, 29);
			this.tb_Description.MaxLength = 100;
			this.tb_Description.Name = "tb_Description";
			this.tb_Description.Size = new System.Drawing.Size(198, 20);
			this.tb_Description.TabIndex = 16;
			this.tb_Description.Tag = "device_descr";
			// 
			// tb_Name
			// 
			this.tb_Name.Location = new System.Drawing.Point(130, 3);
			this.tb_Name.MaxLength = 30;
			this.tb_Name.Name = "tb_Name";
			this.tb_Name.Size = new System.Drawing.Size(151, 20);
			this.tb_Name.TabIndex = 15;
			this.tb_Name.Tag = "device_name";
			// 
			// label11
			// 
			this.label11.AutoSize = true;
			this.label11.Location = new System.Drawing.Point(45, 58);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(68, 13);
			this.label11.TabIndex = 14;
			this.label11.Text = "Device Type";
			// 
			// label10
			// 
			this.label10.AutoSize = true;
			this.label10.Location = new System.Drawing.Point(9, 32);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(97, 13);
			this.label10.TabIndex = 13;
			this.label10.Text = "Device Description";
			// 
			// label9
			// 
			this.label9.AutoSize = true;
			this.label9.Location = new System.Drawing.Point(41, 6);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(72, 13);
			this.label9.TabIndex = 12;
			this.label9.Text = "Device Name";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(59, 84);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(54, 13);
			this.label1.TabIndex = 18;
			this.label1.Text = "Log Level";
			// 
			// cb_LogLevel
			// 
			this.cb_LogLevel.FormattingEnabled = true;
			this.cb_LogLevel.Location = new System.Drawing.Point(130, 81);
			this.cb_LogLevel.Name = "cb_LogLevel";
			this.cb_LogLevel.Size = new System.Drawing.Size(151, 21);
			this.cb_LogLevel.TabIndex = 19;
			this.cb_LogLevel.Tag = "log_level";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(30, 111);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(83, 13);
			this.label2.TabIndex = 20;
			this.label2.Text = "Connector Type";
			// 
			// cb_Connector
			// 
			this.cb_Connector.FormattingEnabled = true;
			this.cb_Connector.Location = new System.Drawing.Point(130, 108);
			this.cb_Connector.Name = "cb_Connector";
			this.cb_Connector.Size = new System.Drawing.Size(151, 21);
			this.cb_Connector.TabIndex = 21;
			this.cb_Connector.Tag = "";
			this.cb_Connector.SelectedIndexChanged += new System.EventHandler(this.ConnectorType_Changed);
			// 
			// tb_DeviceType
			// 
			this.tb_DeviceType.Location = new System.Drawing.Point(130, 55);
			this.tb_DeviceType.Name = "tb_DeviceType";
			this.tb_DeviceType.Size = new System.Drawing.Size(198, 20);
			this.tb_DeviceType.TabIndex = 22;
			this.tb_DeviceType.Tag = "device_type";
			// 
			// cb_Choices
			// 
			this.cb_Choices.FormattingEnabled = true;
			this.cb_Choices.Location = new System.Drawing.Point(368, 3);
			this.cb_Choices.Name = "cb_Choices";
			this.cb_Choices.Size = new System.Drawing.Size(218, 21);
			this.cb_Choices.TabIndex = 23;
			this.cb_Choices.SelectedIndexChanged += new System.EventHandler(this.cb_Choices_SelectedIndexChanged);
			// 
			// lbl_Parameters
			// 
			this.lbl_Parameters.AutoSize = true;
			this.lbl_Parameters.Location = new System.Drawing.Point(302, 6);
			this.lbl_Parameters.Name = "lbl_Parameters";
			this.lbl_Parameters.Size = new System.Drawing.Size(60, 13);
			this.lbl_Parameters.TabIndex = 24;
			this.lbl_Parameters.Text = "Parameters";
			// 
			// lb_SingleChoice
			// 
			this.lb_SingleChoice.FormattingEnabled = true;
			this.lb_SingleChoice.Location = new System.Drawing.Point(376, 52);
			this.lb_SingleChoice.Name = "lb_SingleChoice";
			this.lb_SingleChoice.Size = new System.Drawing.Size(210, 108);
			this.lb_SingleChoice.TabIndex = 25;
			this.lb_SingleChoice.SelectedIndexChanged += new System.EventHandler(this.lb_SingleChoice_SelectedIndexChanged);
			// 
			// lb_MultiChoice
			// 
			this.lb_MultiChoice.FormattingEnabled = true;
			this.lb_MultiChoice.Location = new System.Drawing.Point(334, 58);
			this.lb_MultiChoice.Name = "lb_MultiChoice";
			this.lb_MultiChoice.SelectionMode = System.Windows.Forms.SelectionMode.MultiSimple;
			this.lb_MultiChoice.Size = new System.Drawing.Size(124, 30);
			this.lb_MultiChoice.TabIndex = 26;
			this.lb_MultiChoice.SelectedIndexChanged += new System.EventHandler(this.lb_MultiChoice_SelectedIndexChanged);
			// 
			// tb_int
			// 
			this.tb_int.Location = new System.Drawing.Point(334, 94);
			this.tb_int.Name = "tb_int";
			this.tb_int.Size = new System.Drawing.Size(100, 20);
			this.tb_int.TabIndex = 27;
			this.tb_int.Text = "Integer";
			this.tb_int.Validating += new System.ComponentModel.CancelEventHandler(this.tb_int_Validating);
			// 
			// tb_Text
			// 
			this.tb_Text.Location = new System.Drawing.Point(334, 120);
			this.tb_Text.MaxLength = 100;
			this.tb_Text.Name = "tb_Text";
			this.tb_Text.Size = new System.Drawing.Size(252, 20);
			this.tb_Text.TabIndex = 28;
			this.tb_Text.Text = "Text";
			this.tb_Text.Validating += new System.ComponentModel.CancelEventHandler(this.tb_Text_Validating);
			// 
			// err
			// 
			this.err.ContainerControl = this;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(23, 141);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(78, 13);
			this.label3.TabIndex = 29;
			this.label3.Tag = "";
			this.label3.Text = "Audit Size Limit";
			// 
			// tb_AuditSize
			// 
			this.tb_AuditSize.Location = new System.Drawing.Point(112, 139);
			this.tb_AuditSize.MaxLength = 4;
			this.tb_AuditSize.Name = "tb_AuditSize";
			this.tb_AuditSize.Size = new System.Drawing.Size(59, 20);
			this.tb_AuditSize.TabIndex = 30;
			this.tb_AuditSize.Tag = "audit_limit";
			this.tb_AuditSize.Text = "500";
			// 
			// ckb_Persistent
			// 
			this.ckb_Persistent.AutoSize = true;
			this.ckb_Persistent.Checked = true;
			this.ckb_Persistent.CheckState = System.Windows.Forms.CheckState.Checked;
			this.ckb_Persistent.Location = new System.Drawing.Point(199, 140);
			this.ckb_Persistent.Name = "ckb_Persistent";
			this.ckb_Persistent.Size = new System.Drawing.Size(129, 17);
			this.ckb_Persistent.TabIndex = 31;
			this.ckb_Persistent.Tag = "connection_persistent";
			this.ckb_Persistent.Text = "Persistent Connection";
			this.ckb_Persistent.UseVisualStyleBackColor = true;
			// 
			// toolTip
			// 
			this.toolTip.AutoPopDelay = 10000;
			this.toolTip.InitialDelay = 100;
			this.toolTip.IsBalloon = true;
			this.toolTip.ReshowDelay = 100;
			this.toolTip.ShowAlways = true;
			// 
			// lbl_ItemDescription
			// 
			this.lbl_ItemDescription.AutoSize = true;
			this.lbl_ItemDescription.Location = new System.Drawing.Point(372, 30);
			this.lbl_ItemDescription.Name = "lbl_ItemDescription";
			this.lbl_ItemDescription.Size = new System.Drawing.Size(140, 13);
			this.lbl_ItemDescription.TabIndex = 32;
			this.lbl_ItemDescription.Text = "Description of Item selection";
			this.lbl_ItemDescription.Visible = false;
			// 
			// xQuaritoParamWidget
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.lbl_ItemDescription);
			this.Controls.Add(this.ckb_Persistent);
			this.Controls.Add(this.tb_AuditSize);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.tb_Text);
			this.Controls.Add(this.tb_int);
			this.Controls.Add(this.lb_MultiChoice);
			this.Controls.Add(this.lb_SingleChoice);
			this.Controls.Add(this.lbl_Parameters);
			this.Controls.Add(this.cb_Choices);
			this.Controls.Add(this.tb_DeviceType);
			this.Controls.Add(this.cb_Connector);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.cb_LogLevel);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.tb_Description);
			this.Controls.Add(this.tb_Name);
			this.Controls.Add(this.label11);
			this.Controls.Add(this.label10);
			this.Controls.Add(this.label9);
			this.Name = "xQuaritoParamWidget";
			this.Size = new System.Drawing.Size(604, 175);
			((System.ComponentModel.ISupportInitialize)(this.err)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.TextBox tb_Description;
		private System.Windows.Forms.TextBox tb_Name;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox cb_LogLevel;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox cb_Connector;
		private System.Windows.Forms.TextBox tb_DeviceType;
		private System.Windows.Forms.ComboBox cb_Choices;
		private System.Windows.Forms.Label lbl_Parameters;
		private System.Windows.Forms.ListBox lb_SingleChoice;
		private System.Windows.Forms.ListBox lb_MultiChoice;
		private System.Windows.Forms.TextBox tb_int;
		private System.Windows.Forms.TextBox tb_Text;
		private System.Windows.Forms.ErrorProvider err;
		private System.Windows.Forms.CheckBox ckb_Persistent;
		private System.Windows.Forms.TextBox tb_AuditSize;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ToolTip toolTip;
		private System.Windows.Forms.Label lbl_ItemDescription;
	}
}
