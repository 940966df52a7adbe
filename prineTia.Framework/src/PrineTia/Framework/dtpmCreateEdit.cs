/*
 * Borderless dialog that edits one quaritoModuleCollection. On first display it clones the module
 * and fills a group box with a parameter widget, an instrument widget for instruments and a
 * connector widget chosen by connector type. Picking another connector in the parameter widget
 * reloads default connector parameters from ConfigDb and swaps the connector widget. Accept checks
 * name, description and connector type, writes the gathered module and connector parameters onto
 * the caller's quaritoModule and closes with DialogResult.OK; Cancel closes with
 * DialogResult.Cancel. Only the Accept handler assigns to quaritoModule's properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace prineTia.Framework
{
    public class dtpmCreateEdit :Form
    {
        #region private declarations
        ConfigDb db;
        InstallDb dbi;

        /// <summary>
        /// Working copy built in setupQuaritoGb; it holds the widgets and current connector
        /// parameters while the dialog is open.
        /// </summary>
        quaritoModuleCollection newQuaritoData;
        #endregion
        #region public properties
        /// <summary>
        /// Module supplied by the caller; it is read when the editor is built and updated with the
        /// edited parameters on Accept.
        /// </summary>
        public quaritoModuleCollection quaritoModule { get; set; }
        #endregion
        #region constructors
        /// <summary>
        /// Stores the inputs before InitializeComponent. Widgets are built only in the Shown
        /// handler, so quaritoModule can still be replaced through its setter before the form is
        /// shown.
        /// </summary>
        public dtpmCreateEdit(ConfigDb db_, InstallDb dbi_, quaritoModuleCollection omodule_)
        {
            db = db_;
            dbi = dbi_;
            quaritoModule = omodule_;
            InitializeComponent();
        }
        #endregion
        #region event handlers

        /// <summary>
        /// WinForms raises Shown only on the form's first display, so the editor is built once per
        /// form instance.
        /// </summary>
        private void dtpmCreateEdit_Shown(object sender, EventArgs e)
        {
            setupQuaritoGb();
        }

        #endregion

        #region private methods  
        private void setupQuaritoGb()
        {
            gb_QUARITO.Visible = false;

            // Loops from the end so RemoveAt does not shift the indexes still to be visited; every
            // child except the two buttons is removed.
            for (int i = gb_QUARITO.Controls.Count; i > 0; i--) if (gb_QUARITO.Controls[i - 1] != btn_Accept && gb_QUARITO.Controls[i - 1] != btn_Cancel) gb_QUARITO.Controls.RemoveAt(i - 1);
            // copy main elements of quaritoModule into platform
            newQuaritoData = quaritoModule.Clone();

            // The parameter widget sits at y=15, the instrument widget when present at y=190 and
            // the connector widget at y=288 below them.
            newQuaritoData.quaritoWidget = new xQuaritoParamWidget(db, dbi);
            gb_QUARITO.Controls.Add(newQuaritoData.quaritoWidget);
            newQuaritoData.quaritoWidget.Location= new System.Drawing.Point(5, 15);
            // setParams reads connector.internal_type, so the incoming module must have a non-null
            // connector.
            newQuaritoData.quaritoWidget.setParams(newQuaritoData.module_param, newQuaritoData.connector.internal_type);

            // device_type comes from the module parameters; a missing key gives an empty string
            // and no instrument widget.
            if (getValidParam(newQuaritoData.module_param, "device_type") == "Instrument")
            {
                newQuaritoData.instWidget = new xInstrumentParamsWidget(db, dbi);
                gb_QUARITO.Controls.Add(newQuaritoData.instWidget);
                newQuaritoData.instWidget.Location = new System.Drawing.Point(5, 190);
                newQuaritoData.instWidget.setParams(newQuaritoData.module_param);
            }
            // From here on, a connector change in the parameter widget resets connector parameters
            // and replaces the connector widget.
            newQuaritoData.quaritoWidget.ConnectorChangedEvent += quaritoWidget_ConnectorChangedEvent;

            // An existing module shows a widget for its stored connector type filled with its
            // stored parameters. Any other status passes an empty name, which matches no case, so
            // no connector widget appears until one is chosen.
            if (quaritoModule.status == eoModuleStatus.Existing)
                addNewConnectorWidgit(newQuaritoData.connector.internal_type);
            else
                addNewConnectorWidgit(string.Empty);

            gb_QUARITO.Visible = true;

        }
        private void addNewConnectorWidgit(string newconnector)
        {
            // Removes the current connector widget from the group box by matching its exact
            // runtime type name; only the six listed type names are matched.
            if (newQuaritoData.connectorWidget != null)
            {
                switch (newQuaritoData.connectorWidget.GetType().ToString())
                {
                    case "prineTia.Framework.xSerialParamsWidget":
                        if (gb_QUARITO.Controls.Contains(newQuaritoData.connectorWidget as xSerialParamsWidget))
                            gb_QUARITO.Controls.Remove(newQuaritoData.connectorWidget as xSerialParamsWidget);
                        break;
                    case "prineTia.Framework.xClientSocketParamsWidget":
                        if (gb_QUARITO.Controls.Contains(newQuaritoData.connectorWidget as xClientSocketParamsWidget))
                            gb_QUARITO.Controls.Remove(newQuaritoData.connectorWidget as xClientSocketParamsWidget);
                        break;
                    case "prineTia.Framework.xServerSocketParamsWidget":
                        if (gb_QUARITO.Controls.Contains(newQuaritoData.connectorWidget as xServerSocketParamsWidget))
                            gb_QUARITO.Controls.Remove(newQuaritoData.connectorWidget as xServerSocketParamsWidget);
                        break;
                    case "prineTia.Framework.xServerFileIOParamsWidget":
                        if (gb_QUARITO.Controls.Contains(newQuaritoData.connectorWidget as xServerFileIOParamsWidget))
                            gb_QUARITO.Controls.Remove(newQuaritoData.connectorWidget as xServerFileIOParamsWidget);
                        break;
                    case "prineTia.Framework.xClientFileIOParamsWidget":
                        if (gb_QUARITO.Controls.Contains(newQuaritoData.connectorWidget as xClientFileIOParamsWidget))
                            gb_QUARITO.Controls.Remove(newQuaritoData.connectorWidget as xClientFileIOParamsWidget);
                        break;
                    case "prineTia.Framework.xPrintRawParamsWidget":
                        if (gb_QUARITO.Controls.Contains(newQuaritoData.connectorWidget as xPrintRawParamsWidget))
                            gb_QUARITO.Controls.Remove(newQuaritoData.connectorWidget as xPrintRawParamsWidget);
                        break;
                }
                // The widget taken over from the caller's module through Clone is not disposed, so
                // the caller keeps a usable widget; widgets created during this dialog are
                // disposed when replaced.
                if (newQuaritoData.connectorWidget != quaritoModule.connectorWidget) ((IDisposable)newQuaritoData.connectorWidget).Dispose();
            }
            // Each case creates the widget, adds it at (5, 288), loads
            // newQuaritoData.connector_param into it and records it. ClientSftp, ClientRest,
            // GraphicPrint, Fax and the empty string have no case and add nothing.
            switch (newconnector)
            {
                case eInternalConnectorTypes.eClientSerial:
                    {
                        var cntrlWidget = new xSerialParamsWidget();
                        gb_QUARITO.Controls.Add(cntrlWidget);
                        cntrlWidget.Location = new System.Drawing.Point(5, 288);
                        cntrlWidget.setParams(newQuaritoData.connector_param);
                        newQuaritoData.connectorWidget = cntrlWidget;
                    }
                    break;
                case eInternalConnectorTypes.eServerSocket:
                    {
                        var cntrlWidget = new xServerSocketParamsWidget();
                        gb_QUARITO.Controls.Add(cntrlWidget);
                        cntrlWidget.Location = new System.Drawing.Point(5, 288);
                        cntrlWidget.setParams(newQuaritoData.connector_param);
                        newQuaritoData.connectorWidget = cntrlWidget;
                    }
                    break;
                case eInternalConnectorTypes.eClientSocket:
                    {
                        var cntrlWidget = new xClientSocketParamsWidget();
                        gb_QUARITO.Controls.Add(cntrlWidget);
                        cntrlWidget.Location = new System.Drawing.Point(5, 288);
                        cntrlWidget.setParams(newQuaritoData.connector_param);
                        newQuaritoData.connectorWidget = cntrlWidget;
                    }
                    break;
                case eInternalConnectorTypes.eServerFileIO:
                    {
                        var cntrlWidget = new xServerFileIOParamsWidget();
                        gb_QUARITO.Controls.Add(cntrlWidget);
                        cntrlWidget.Location = new System.Drawing.Point(5, 288);
                        cntrlWidget.setParams(newQuaritoData.connector_param);
                        newQuaritoData.connectorWidget = cntrlWidget;
                    }
                    break;
                case eInternalConnectorTypes.eClientFileIO:
                    {
                        var cntrlWidget = new xClientFileIOParamsWidget();
                        gb_QUARITO.Controls.Add(cntrlWidget);
                        cntrlWidget.Location = new System.Drawing.Point(5, 288);
                        cntrlWidget.setParams(newQuaritoData.connector_param);
                        newQuaritoData.connectorWidget = cntrlWidget;
                    }
                    break;
                case eInternalConnectorTypes.ePrintRaw:
                    {
                        var cntrlWidget = new xPrintRawParamsWidget();
                        gb_QUARITO.Controls.Add(cntrlWidget);
                        cntrlWidget.Location = new System.Drawing.Point(5, 288);
                        cntrlWidget.setParams(newQuaritoData.connector_param);
                        newQuaritoData.connectorWidget = cntrlWidget;
                    }
                    break;
                default:
                    break;
            }
        }

        #endregion


        #region help methods
        /// <summary>
        /// Connector parameters are reset to the ConfigDb defaults before the new widget is built,
        /// so it loads those defaults rather than the previous connector's values.
        /// </summary>
        private void quaritoWidget_ConnectorChangedEvent(object sender, xQuaritoParamWidget.ConnChangedArgs e)
        {
            // clone the DB connector params
            newQuaritoData.connector_param = db.ReadDefaultConnectorParams();
            // add the connector widget
            addNewConnectorWidgit(e.connectorName);
        }


        /// <summary>
        /// Returns an empty string for a missing key, so callers treat absent and blank parameters
        /// alike.
        /// </summary>
        private string getValidParam(xParamDictionary param, string key)
        {
            if (param.ContainsKey(key))
                return param[key];
            else
                return string.Empty;
        }
        #endregion

        private void btn_Accept_Click(object sender, EventArgs e)
        {
            // The checks run in order and only the first failure is shown; the form stays open
            // until all three pass.
            xParamDictionary p_ = newQuaritoData.quaritoWidget.getParams();
            if (getValidParam(p_, "device_name") == string.Empty)
            {
                lbl_Feedback.Text = "Device Name cannot by blank";
                lbl_Feedback.Visible = true;

            }
            else if (getValidParam(p_, "device_descr") == string.Empty)
            {
                lbl_Feedback.Text = "Device description cannot be blank";
                lbl_Feedback.Visible = true;
            }
            else if (getValidParam(p_, "module_subtype") == string.Empty)
            {
                lbl_Feedback.Text = "a Connector type must be selected";
                lbl_Feedback.Visible = true;
            }
            else
            {
                if (getValidParam(p_, "device_type") == "Instrument")
                {
                    // Instrument settings are added into the same dictionary. instWidget exists
                    // only if device_type was Instrument when the editor was built.
                    xParamDictionary p__ = newQuaritoData.instWidget.getParams();
                    foreach (var kvp in p__)
                    {
                        p_.Add(kvp.Key, kvp.Value);
                    }
                }
                // From here the caller's module is changed; p_ replaces module_param as a whole.
                quaritoModule.module_param = p_;

                // Each cast assumes connectorWidget was built for the same subtype; a widget of
                // another type throws InvalidCastException. Subtypes without a case leave
                // connector_param unchanged.
                switch (getValidParam(p_, "module_subtype"))
                {
                    case eInternalConnectorTypes.eClientSerial:
                        {
                            var widget = (xSerialParamsWidget)newQuaritoData.connectorWidget;
                            quaritoModule.connector_param = widget.getParams();
                        }
                        break;
                    case eInternalConnectorTypes.eClientSocket:
                        {
                            var widget = (xClientSocketParamsWidget)newQuaritoData.connectorWidget;
                            quaritoModule.connector_param = widget.getParams();
                        }
                        break;
                    case eInternalConnectorTypes.eServerSocket:
                        {
                            var widget = (xServerSocketParamsWidget)newQuaritoData.connectorWidget;
                            quaritoModule.connector_param = widget.getParams();
                        }
                        break;
                    case eInternalConnectorTypes.eClientFileIO:
                        {
                            var widget = (xClientFileIOParamsWidget)newQuaritoData.connectorWidget;
                            quaritoModule.connector_param = widget.getParams();
                        }
                        break;
                    case eInternalConnectorTypes.eServerFileIO:
                        {
                            var widget = (xServerFileIOParamsWidget)newQuaritoData.connectorWidget;
                            quaritoModule.connector_param = widget.getParams();
                        }
                        break;
                    case eInternalConnectorTypes.ePrintRaw:
                        {
                            var widget = (xPrintRawParamsWidget)newQuaritoData.connectorWidget;
                            quaritoModule.connector_param = widget.getParams();
                        }
                        break;
                    default:
                        break;
                }
                // DialogResult.OK lets a ShowDialog caller tell Accept apart from Cancel.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        private void btn_Cancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Disposing the form also disposes its child controls, including any widgets still inside
        /// gb_QUARITO.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.gb_QUARITO = new System.Windows.Forms.GroupBox();
            this.btn_Cancel = new System.Windows.Forms.Button();
            this.btn_Accept = new System.Windows.Forms.Button();
            this.lbl_Feedback = new System.Windows.Forms.Label();
            this.gb_QUARITO.SuspendLayout();
            this.SuspendLayout();
            // 
            // gb_QUARITO
            // 
            this.gb_QUARITO.Controls.Add(this.btn_Cancel);
            this.gb_QUARITO.Controls.Add(this.btn_Accept);
            this.gb_QUARITO.Location = new System.Drawing.Point(0, 30);
            this.gb_QUARITO.Name = "gb_QUARITO";
            this.gb_QUARITO.Size = new System.Drawing.Size(608, 546);
            this.gb_QUARITO.TabIndex = 0;
            this.gb_QUARITO.TabStop = false;
            // 
            // btn_Cancel
            // 
            this.btn_Cancel.Location = new System.Drawing.Point(6, 517);
            this.btn_Cancel.Name = "btn_Cancel";
            this.btn_Cancel.Size = new System.Drawing.Size(75, 23);
            this.btn_Cancel.TabIndex = 1;
            this.btn_Cancel.Text = "Cancel";
            this.btn_Cancel.UseVisualStyleBackColor = true;
            this.btn_Cancel.Click += new System.EventHandler(this.btn_Cancel_Click);
            // 
            // btn_Accept
            // 
            this.btn_Accept.Location = new System.Drawing.Point(523, 517);
            this.btn_Accept.Name = "btn_Accept";
            this.btn_Accept.Size = new System.Drawing.Size(75, 23);
            this.btn_Accept.TabIndex = 0;
            this.btn_Accept.Text = "Accept";
            this.btn_Accept.UseVisualStyleBackColor = true;
            this.btn_Accept.Click += new System.EventHandler(this.btn_Accept_Click);
            // 
            // lbl_Feedback
            // 
            this.lbl_Feedback.AutoSize = true;
            this.lbl_Feedback.Location = new System.Drawing.Point(35, 14);
            this.lbl_Feedback.Name = "lbl_Feedback";
            this.lbl_Feedback.Size = new System.Drawing.Size(35, 13);
            this.lbl_Feedback.TabIndex = 1;
            this.lbl_Feedback.Text = "label1";
            this.lbl_Feedback.Visible = false;
            // 
            // dtpmCreateEdit
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(610, 578);
            this.Controls.Add(this.lbl_Feedback);
            this.Controls.Add(this.gb_QUARITO);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "dtpmCreateEdit";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "dtpmCreateEdit";
            this.Shown += new System.EventHandler(this.dtpmCreateEdit_Shown);
            this.gb_QUARITO.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// btn_Cancel and btn_Accept are children of gb_QUARITO; setupQuaritoGb keeps them when it
        /// clears the rest of that box's controls.
        /// </summary>
        private GroupBox gb_QUARITO;
        private Button btn_Cancel;
        private Button btn_Accept;
        private Label lbl_Feedback;
    }

}
