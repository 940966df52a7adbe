/*
 * Implements a panel for editing one interface module and its transport settings. The constructor
 * clones the module it is given, and every later change goes into that clone (NewModule).
 * setupQuaritoGb stacks the widgets in the group box from top to bottom: the module parameters, then a
 * widget chosen by device type, then a connector widget for the current transport. When the user
 * picks another connector, the connector widget is swapped for a new one loaded with default
 * settings. Accept gathers the values from every widget, checks the required parameters, builds
 * the linked connector xModule and raises LeaveEvent with "Accept". Cancel raises LeaveEvent with
 * "Cancel" and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace prineTia.Framework
{
    public partial class xQuaritoCreateEditWidget : UserControl
    {
        /// <summary>
        /// Supplies the default connector parameters that are loaded when the user switches
        /// connector type.
        /// </summary>
        private ConfigDb db;
        /// <summary>
        /// Supplies the module's parameter choices, the root-name lookup and the list of installed
        /// connectors that Accept searches.
        /// </summary>
        private InstallDb dbi;
        /// <summary>
        /// Gives the parameter lists, with their isRequired flags, that Accept checks for each
        /// device type and each connector type.
        /// </summary>
        private xParamItems xparam;
        /// <summary>
        /// Layout cursor: the Y position where the next widget goes in gb_QUARITO. It is advanced after
        /// the parameter widget and the type widget, but not after the connector widget, so every
        /// replacement connector widget lands in the same slot.
        /// </summary>
        private Point currentPoint;
        /// <summary>
        /// Passed with LeaveEvent; LeaveReason is "Accept" or "Cancel", so one handler can tell the
        /// two outcomes apart.
        /// </summary>
        public class QuaritoCreateEditArgs : EventArgs
        {
            public string LeaveReason { get; set; }
        }

        /// <summary>
        /// The module handed to the constructor; setupQuaritoGb fills its quarito_param before it is
        /// cloned.
        /// </summary>
        public quaritoModuleCollection OrigionalModule { get; set; }
        /// <summary>
        /// Starts as OrigionalModule.Clone() and receives every edit, the widget references, and on
        /// Accept the rebuilt connector module.
        /// </summary>
        public quaritoModuleCollection NewModule { get; set; }
        public event EventHandler<QuaritoCreateEditArgs> LeaveEvent;
        /// <summary>
        /// Builds all widgets at once, so omodule_ must already carry module, module_param and
        /// connector, since setupQuaritoGb reads each of them.
        /// </summary>
        public xQuaritoCreateEditWidget(ConfigDb db_,InstallDb dbi_,quaritoModuleCollection omodule_)
        {

            this.InitializeComponent();

            this.db = db_;
            this.dbi = dbi_;
            this.OrigionalModule = omodule_;

            this.xparam = new xParamItems();

            this.setupQuaritoGb();

        }
        private void setupQuaritoGb()
        {
            this.gb_QUARITO.Visible = false;
            int p;
            string moduleType;

            // Counts down from the end so every RemoveAt index is still valid after the controls
            // above it have been taken out.
            for (p = this.gb_QUARITO.Controls.Count; p > 0; p--)
                this.gb_QUARITO.Controls.RemoveAt(p - 1);

            // Loads the parameter choices before cloning, so NewModule has them when setChoices
            // runs below.
            this.OrigionalModule.quarito_param = this.dbi.ReadiParams(this.dbi.GetRootName(this.OrigionalModule.module.image_name));
            this.NewModule = this.OrigionalModule.Clone();

            this.currentPoint.X = 0;
            this.currentPoint.Y = 0;

            this.NewModule.quaritoWidget = new xQuaritoParamWidget(this.db, this.dbi);
            this.gb_QUARITO.Controls.Add(this.NewModule.quaritoWidget);
            this.NewModule.quaritoWidget.Location = this.currentPoint;
            // Leaves 175 pixels for the parameter widget; the type widget, if any, takes a further
            // 60, so an Instrument module's connector widget starts at Y 235 and a Fax module's at
            // Y 175.
            this.currentPoint.Y += 175;
         
            // The parameter widget receives the current module values and connector type, and then
            // the allowed choices from quarito_param.
            this.NewModule.quaritoWidget.setParams(this.NewModule.module_param,this.NewModule.connector.internal_type);
            this.NewModule.quaritoWidget.setChoices(this.NewModule.quarito_param, this.NewModule.module_param);
            // Any later connector choice in the parameter widget goes through
            // quaritoWidget_ConnectorChangedEvent, which rebuilds the connector widget.
            this.NewModule.quaritoWidget.ConnectorChangedEvent += new EventHandler<xQuaritoParamWidget.ConnChangedArgs>(quaritoWidget_ConnectorChangedEvent);

            // An absent device_type gives the empty string, which falls to default: no type widget
            // is added and the connector widget goes straight below the parameter widget.
            moduleType = this.getValidKey(this.NewModule.module_param, "device_type");

            switch (moduleType)
            {
                case "Instrument":
                    this.NewModule.instWidget = new xInstrumentParamsWidget(this.db,this.dbi);
                    this.gb_QUARITO.Controls.Add(this.NewModule.instWidget);
                    this.NewModule.instWidget.Location = this.currentPoint;
                    this.currentPoint.Y += 60;
                    this.NewModule.instWidget.setParams(this.NewModule.module_param);
                    break;

                case "HostBilling":
                case "HostResults":
                case "OutBoundOrders":
                    this.NewModule.hostOutWidget = new xHostOutBoundParamsWidget(this.db,this.dbi);
                    this.gb_QUARITO.Controls.Add(this.NewModule.hostOutWidget);
                    this.NewModule.hostOutWidget.Location = this.currentPoint;
                    this.currentPoint.Y += 60;
                    this.NewModule.hostOutWidget.setParams(this.NewModule.module_param);
                    break;
                case "HostADT":
                case "HostOrders":
                case "InBoundResults":
                    this.NewModule.hostInWidget = new xHostInBoundParamsWidget(this.db, this.dbi);
                    this.gb_QUARITO.Controls.Add(this.NewModule.hostInWidget);
                    this.NewModule.hostInWidget.Location = this.currentPoint;
                    this.currentPoint.Y += 60;
                    this.NewModule.hostInWidget.setParams(this.NewModule.module_param);
                    break;

                case "Fax":
                    break;
                default:
                    break;
            }
            // A null connector type becomes the empty string, which matches no case in
            // addNewConnectorWidgit, so the module is shown without a connector widget.
            if (this.NewModule.connector.internal_type != null)
                this.addNewConnectorWidgit(this.NewModule.connector.internal_type);
            else
                this.addNewConnectorWidgit(string.Empty);

            // The group box stays hidden while its controls are cleared and re-added, and appears
            // only after all of them are placed.
            this.gb_QUARITO.Visible = true;
        }

        /// <summary>
        /// Swaps the connector widget: takes the current one out of gb_QUARITO, then creates, places
        /// and fills the one for newconnector and stores it in NewModule.connectorWidget. An
        /// unknown name removes the old widget from view but adds nothing, and connectorWidget
        /// keeps pointing at the removed one.
        /// </summary>
        private void addNewConnectorWidgit(string newconnector)
        {
            if (this.NewModule.connectorWidget != null)
            {
                Control oldWidget = this.NewModule.connectorWidget as Control;
                bool wasShown = oldWidget != null && this.gb_QUARITO.Controls.Contains(oldWidget);
                // Matching is by full type name including namespace, so a widget type not listed
                // here is never removed and would stay under its replacement.
                switch (this.NewModule.connectorWidget.GetType().ToString())
                {
                    case "prineTia.Framework.xSerialParamsWidget":
                        if (this.gb_QUARITO.Controls.Contains(this.NewModule.connectorWidget as xSerialParamsWidget))
                            this.gb_QUARITO.Controls.Remove(this.NewModule.connectorWidget as xSerialParamsWidget);
                        break;
                    case "prineTia.Framework.xClientSocketParamsWidget":
                        if (this.gb_QUARITO.Controls.Contains(this.NewModule.connectorWidget as xClientSocketParamsWidget))
                            this.gb_QUARITO.Controls.Remove(this.NewModule.connectorWidget as xClientSocketParamsWidget);
                        break;
                    case "prineTia.Framework.xServerSocketParamsWidget":
                        if (this.gb_QUARITO.Controls.Contains(this.NewModule.connectorWidget as xServerSocketParamsWidget))
                            this.gb_QUARITO.Controls.Remove(this.NewModule.connectorWidget as xServerSocketParamsWidget);
                        break;
                    case "prineTia.Framework.xServerFileIOParamsWidget":
                        if (this.gb_QUARITO.Controls.Contains(this.NewModule.connectorWidget as xServerFileIOParamsWidget))
                            this.gb_QUARITO.Controls.Remove(this.NewModule.connectorWidget as xServerFileIOParamsWidget);
                        break;
                    case "prineTia.Framework.xClientFileIOParamsWidget":
                        if (this.gb_QUARITO.Controls.Contains(this.NewModule.connectorWidget as xClientFileIOParamsWidget))
                            this.gb_QUARITO.Controls.Remove(this.NewModule.connectorWidget as xClientFileIOParamsWidget);
                        break;
                    case "prineTia.Framework.xPrintRawParamsWidget":
                        if (this.gb_QUARITO.Controls.Contains(this.NewModule.connectorWidget as xPrintRawParamsWidget))
                            this.gb_QUARITO.Controls.Remove(this.NewModule.connectorWidget as xPrintRawParamsWidget);
                        break;
                    case "prineTia.Framework.xClientSftpParamsWidget":
                        if (this.gb_QUARITO.Controls.Contains(this.NewModule.connectorWidget as xClientSftpParamsWidget))
                            this.gb_QUARITO.Controls.Remove(this.NewModule.connectorWidget as xClientSftpParamsWidget);
                        break;
                    case "prineTia.Framework.xClientRestParamsWidget":
                        if (this.gb_QUARITO.Controls.Contains(this.NewModule.connectorWidget as xClientRestParamsWidget))
                            this.gb_QUARITO.Controls.Remove(this.NewModule.connectorWidget as xClientRestParamsWidget);
                        break;
                    case "prineTia.Framework.xGraphicPrinterWidget":
                        if (this.gb_QUARITO.Controls.Contains(this.NewModule.connectorWidget as xGraphicPrinterWidget))
                            this.gb_QUARITO.Controls.Remove(this.NewModule.connectorWidget as xGraphicPrinterWidget);
                        break;
                    case "prineTia.Framework.xClientFaxParamsWidget":
                        if (this.gb_QUARITO.Controls.Contains(this.NewModule.connectorWidget as xClientFaxParamsWidget))
                            this.gb_QUARITO.Controls.Remove(this.NewModule.connectorWidget as xClientFaxParamsWidget);
                        break;

                }
                if (wasShown && !this.gb_QUARITO.Controls.Contains(oldWidget))
                    oldWidget.Dispose();
            }

            // Each case must use the same connector name that Accept switches on, because Accept
            // casts connectorWidget to the type created here.
            switch(newconnector)
            {
                case "ClientSerial":
                    xSerialParamsWidget newserialw = new xSerialParamsWidget();
                    this.gb_QUARITO.Controls.Add(newserialw);
                    // X is 5 for every connector widget, and Y is the cursor left by setupQuaritoGb,
                    // so each replacement takes the exact slot of the previous widget.
                    newserialw.Location = new Point(5, this.currentPoint.Y);
                    newserialw.setParams(this.NewModule.connector_param);
                    this.NewModule.connectorWidget = newserialw;
                    break;
                case "ServerSocket":
                    xServerSocketParamsWidget newserverw = new xServerSocketParamsWidget();
                    this.gb_QUARITO.Controls.Add(newserverw);
                    newserverw.Location = new Point(5, this.currentPoint.Y);
                    newserverw.setParams(this.NewModule.connector_param);
                    this.NewModule.connectorWidget = newserverw;
                    break;
                case "ClientSocket":
                    xClientSocketParamsWidget newclientnetw = new xClientSocketParamsWidget();
                    this.gb_QUARITO.Controls.Add(newclientnetw);
                    newclientnetw.Location = new Point(5, this.currentPoint.Y);
                    newclientnetw.setParams(this.NewModule.connector_param);
                    this.NewModule.connectorWidget = newclientnetw;
                    break;
                case "ServerFileIO":
                    xServerFileIOParamsWidget newserverfilew = new xServerFileIOParamsWidget();
                    this.gb_QUARITO.Controls.Add(newserverfilew);
                    newserverfilew.Location = new Point(5, this.currentPoint.Y);
                    newserverfilew.setParams(this.NewModule.connector_param);
                    this.NewModule.connectorWidget = newserverfilew;
                    break;
                case "ClientFileIO":
                    xClientFileIOParamsWidget clientfilew = new xClientFileIOParamsWidget();
                    this.gb_QUARITO.Controls.Add(clientfilew);
                    clientfilew.Location = new Point(5, this.currentPoint.Y);
                    clientfilew.setParams(this.NewModule.connector_param);
                    this.NewModule.connectorWidget = clientfilew;
                    break;
                case "PrintRaw":
                    xPrintRawParamsWidget printraw = new xPrintRawParamsWidget();
                    this.gb_QUARITO.Controls.Add(printraw);
                    printraw.Location = new Point(5, this.currentPoint.Y);
                    printraw.setParams(this.NewModule.connector_param);
                    this.NewModule.connectorWidget = printraw;
                    break;
                case "ClientSftp":
                    xClientSftpParamsWidget sftpw = new xClientSftpParamsWidget();
                    this.gb_QUARITO.Controls.Add(sftpw);
                    sftpw.Location = new Point(5, this.currentPoint.Y);
                    sftpw.setParams(this.NewModule.connector_param);
                    this.NewModule.connectorWidget = sftpw;
                    break;
                case "GraphicPrint":
                    xGraphicPrinterWidget gp = new xGraphicPrinterWidget();
                    this.gb_QUARITO.Controls.Add(gp);
                    gp.Location = new Point(5, this.currentPoint.Y);
                    gp.setParams(this.NewModule.connector_param);
                    this.NewModule.connectorWidget = gp;
                    break;
                case "ClientRest":
                    xClientRestParamsWidget rp = new xClientRestParamsWidget();
                    this.gb_QUARITO.Controls.Add(rp);
                    rp.Location = new Point(5, this.currentPoint.Y);
                    // ClientRest loads its fields from module_param, not connector_param,
                    // so its settings persist with the module parameters.
                    rp.setParams(this.NewModule.module_param);
                    this.NewModule.connectorWidget = rp;
                    break;
                case "Fax":
                    xClientFaxParamsWidget fp = new xClientFaxParamsWidget();
                    this.gb_QUARITO.Controls.Add(fp);
                    fp.Location = new Point(5, this.currentPoint.Y);
                    fp.setParams(this.NewModule.connector_param);
                    this.NewModule.connectorWidget = fp;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Resets connector_param to the stored defaults before building the new widget, so the new
        /// connector type does not open with values left by the previous one.
        /// </summary>
        private void quaritoWidget_ConnectorChangedEvent(object sender, xQuaritoParamWidget.ConnChangedArgs e)
        {
            this.NewModule.connector_param = this.db.ReadDefaultConnectorParams();
            this.addNewConnectorWidgit(e.connectorName);
        }

        /// <summary>
        /// Builds NewModule from the widgets in this order: module parameters, type-specific
        /// parameters, the connector lookup and its values, required-field checks, then the
        /// connector module. Each failed check writes a message to lbl_Feedback and returns without
        /// raising LeaveEvent.
        /// </summary>
        private void btn_Accept_Click(object sender, EventArgs e)
        {
            List<xParamItems.xParamInfo> xConnItems;
            List<xParamItems.xParamInfo> xModuleItems;

            // This dictionary becomes the new module_param; values from the type widget are added
            // to it below.
            xParamDictionary moduleparams = NewModule.quaritoWidget.getParams();

            // Uses the same device-type groups as setupQuaritoGb, so the widget read here is the one
            // created there; the null checks cover types that never got a widget.
            switch (this.getValidKey(this.NewModule.module_param, "device_type"))
            {
                case "Instrument":
                    if (this.NewModule.instWidget != null)
                    {
                        xParamDictionary instparams = this.NewModule.instWidget.getParams();
                        foreach (var m in instparams)
                        {
                            moduleparams.Add(m.Key, m.Value);
                        }
                    }


                    break;
                case "HostBilling":
                case "HostResults":
                case "OutBoundOrders":
                    if (this.NewModule.hostOutWidget != null)
                    {
                        xParamDictionary hostoutparams = this.NewModule.hostOutWidget.getParams();
                        foreach (var m in hostoutparams)
                        {
                            moduleparams.Add(m.Key, m.Value);
                        }
                    }

                    break;
                case "HostADT":
                case "HostOrders":
                case "InBoundResults":
                    if (this.NewModule.hostInWidget != null)
                    {
                        xParamDictionary hostinparams = this.NewModule.hostInWidget.getParams();
                        foreach (var m in hostinparams)
                        {
                            moduleparams.Add(m.Key, m.Value);
                        }
                    }
                    break;
                default:
                    break;
            }
            // module_subtype holds the chosen connector type; the check runs before anything is
            // written to NewModule, so a failure here leaves it unchanged.
            if (this.getValidKey(moduleparams, "module_subtype") == string.Empty)
            {
                this.lbl_Feedback.Text = "Connector Type must be specified";
                this.lbl_Feedback.Visible = true;
                return;
            }

            // From here on NewModule is changed in place; if a required-field check below fails,
            // module_param, connector and connector_param stay as already updated.
            this.NewModule.module_param = moduleparams;

            // Looks up the installed connector whose internal_type equals the chosen
            // module_subtype, e.g. "ClientSocket".
            this.NewModule.connector = this.dbi.installConnectors.Find(xc => xc.internal_type == this.getValidKey(moduleparams, "module_subtype"));

           // Reads the values back from the widget that addNewConnectorWidgit created for this
           // connector name.
           switch(this.NewModule.connector.internal_type)
            {
                case "ClientSerial":
                    xSerialParamsWidget xsw = this.NewModule.connectorWidget as xSerialParamsWidget;
                    this.NewModule.connector_param = xsw.getParams();
                    break;
                case "ClientSocket":
                    xClientSocketParamsWidget xcw = this.NewModule.connectorWidget as xClientSocketParamsWidget;
                    this.NewModule.connector_param = xcw.getParams();
                    break;
                case "ServerSocket":
                    xServerSocketParamsWidget xsw1 = this.NewModule.connectorWidget as xServerSocketParamsWidget;
                    this.NewModule.connector_param = xsw1.getParams();
                    break;
                case "ClientFileIO":
                    xClientFileIOParamsWidget cf = (xClientFileIOParamsWidget)this.NewModule.connectorWidget;
                    this.NewModule.connector_param = cf.getParams();
                    break;
                case "ServerFileIO":
                    xServerFileIOParamsWidget sf = (xServerFileIOParamsWidget)this.NewModule.connectorWidget;
                    this.NewModule.connector_param = sf.getParams();
                    break;
                case "PrintRaw":
                    xPrintRawParamsWidget pr = (xPrintRawParamsWidget)this.NewModule.connectorWidget;
                    this.NewModule.connector_param = pr.getParams();
                    break;
                case "ClientSftp":
                    xClientSftpParamsWidget cs = (xClientSftpParamsWidget)this.NewModule.connectorWidget;
                    this.NewModule.connector_param = cs.getParams();
                    break;
                case "GraphicPrint":
                    xGraphicPrinterWidget gpr = (xGraphicPrinterWidget)this.NewModule.connectorWidget;
                    this.NewModule.connector_param = gpr.getParams();
                    break;
                case "ClientRest":
                    xClientRestParamsWidget rpr = (xClientRestParamsWidget)this.NewModule.connectorWidget;

                    // REST values are merged into module_param: existing keys are overwritten and
                    // new ones added, while connector_param keeps whatever it held before.
                    xParamDictionary tempres = rpr.getParams();
                    foreach(var r in tempres)
                    {
                        if (this.NewModule.module_param.ContainsKey(r.Key))
                            this.NewModule.module_param[r.Key] = r.Value;
                        else
                            this.NewModule.module_param.Add(r.Key, r.Value);
                    }
                    break;
                case "Fax":
                    xClientFaxParamsWidget xf = this.NewModule.connectorWidget as xClientFaxParamsWidget;
                    this.NewModule.connector_param = xf.getParams();
                    break;
                default: break;
            }

            // Taken from the merged module_param, so it reflects the type widget's values as well
            // as the parameter widget's.
            string internalType = this.getValidKey(this.NewModule.module_param, "device_type");
            if (internalType != string.Empty)
            {
                //check for required params in the module
                xModuleItems = this.xparam.xParamInfoList(internalType);
                if (xModuleItems.Count > 0)
                {
                    foreach (xParamItems.xParamInfo xInfo in xModuleItems)
                    {
                        // Only parameters marked isRequired are checked; the first one that is
                        // blank stops Accept and is named in the feedback.
                        if (!xInfo.isRequired)
                            continue;

                        // A missing key and a key stored as the empty string both give "", so
                        // either one counts as blank.
                        string temp = this.getValidKey(this.NewModule.module_param, xInfo.param);
                        if (temp == string.Empty)
                        {
                            this.lbl_Feedback.Text = xInfo.param + " Item cannot be blank";
                            this.lbl_Feedback.Visible = true;
                            return;
                        }
                    }
                }
            }

            //check for required params in the connector
            xConnItems = this.xparam.xParamInfoList(this.NewModule.connector.internal_type);
            if (xConnItems.Count > 0)
            {
                foreach (xParamItems.xParamInfo xInfo in xConnItems)
                {
                    if (!xInfo.isRequired)
                        continue;

                    string temp = this.getValidKey(this.NewModule.connector_param, xInfo.param);
                    if (temp == string.Empty)
                    {
                        this.lbl_Feedback.Text = xInfo.param + " Item cannot be blank";
                        this.lbl_Feedback.Visible = true;
                        return;
                    }
                }
            }


            // create the connector module
            this.NewModule.module_connector = new xModule();

            this.NewModule.module_connector.enabled = true;
            this.NewModule.module_connector.module_type = "connector";
            this.NewModule.module_connector.module_subtype = this.NewModule.connector.module_subtype;
            // The connector name is "cn" followed by the parent name without its first three
            // characters; for example, a module named abcLab1 gives cnLab1.
            this.NewModule.module_connector.module_name = "cn" + this.NewModule.module.module_name.Substring(3);
            this.NewModule.module_connector.parent_module_name = this.NewModule.module.module_name;

            this.NewModule.module_connector.image_name = this.NewModule.connector.image_name;
            this.NewModule.module_connector.ui_image_name = null;
            this.NewModule.module_connector.ui_display_name = null;
            this.NewModule.module_connector.description = "Transport for " + this.NewModule.module.module_name;
            // A new xModule and a new Guid are created on every accepted run, so each accept gives
            // a connector module with a new uid.
            this.NewModule.module_connector.module_uid = Guid.NewGuid();

            // Raised only after every check has passed, so a handler that receives "Accept" gets a
            // NewModule whose module_connector is filled in.
            QuaritoCreateEditArgs newe = new QuaritoCreateEditArgs();
            newe.LeaveReason = "Accept";
            this.onLeaveEvent(newe);

        }

        /// <summary>
        /// Returns the value stored under key, or the empty string when the key is absent; it
        /// performs the same lookup as getValidKey.
        /// </summary>
        private string getValidParam(xParamDictionary param, string key)
        {
            if (param.ContainsKey(key))
                return param[key];
            else
                return string.Empty;
        }

        /// <summary>
        /// Turns an absent key into the empty string, so callers can test for a missing key and a
        /// blank value with one comparison.
        /// </summary>
        private string getValidKey(xParamDictionary param, string key)
        {
            if (param.ContainsKey(key))
                return param[key];
            else
                return string.Empty;
        }

        /// <summary>
        /// NewModule is left as it is; only LeaveReason "Cancel" distinguishes this exit from
        /// Accept.
        /// </summary>
        private void btn_Cancel_Click(object sender, EventArgs e)
        {
            QuaritoCreateEditArgs newe = new QuaritoCreateEditArgs();
            newe.LeaveReason = "Cancel";

            this.onLeaveEvent(newe);
        }

        protected virtual void onLeaveEvent(QuaritoCreateEditArgs e)
        {
            // Copies the delegate to a local first, so that an unsubscribe after the null check
            // cannot leave a null delegate to invoke.
            EventHandler<QuaritoCreateEditArgs> handler = LeaveEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

    }
}
