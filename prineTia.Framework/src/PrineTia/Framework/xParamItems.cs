/*
 * The module editor's parameter helper: the choice lists of its combo boxes, the copying of
 * parameters into and out of a panel's controls by their Tag (the parameter name), and the
 * parameters a device type or a connector type must have before Accept saves a module.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace prineTia.Framework
{
    public class xParamItems
    {
        /// <summary>
        /// One parameter of a device or connector type; Accept refuses a blank one that isRequired.
        /// </summary>
        public class xParamInfo
        {
            public string param;
            public bool isRequired;
        }

        /// <summary>
        /// The level names log_level takes (they parse into LL); a new list for each combo box.
        /// </summary>
        public List<string> xParamLogLevel
        {
            get { return new List<string>(Enum.GetNames(typeof(LL))); }
        }

        /// <summary>
        /// The values of a yes/no parameter, as ParamBool parses them; the first is the default.
        /// </summary>
        public string[] xTrueFalse
        {
            get { return new string[] { "False", "True" }; }
        }

        /// <summary>
        /// Puts each parameter into the control (at any depth) whose Tag names it; controls without
        /// a Tag and parameters without a control are left alone.
        /// </summary>
        public void setParams(xParamDictionary param_, Control control_)
        {
            foreach (Control c in control_.Controls)
            {
                string value;
                if (c.Tag != null && param_.TryGetValue(c.Tag.ToString(), out value))
                {
                    if (c is CheckBox)
                    {
                        bool check;
                        if (Boolean.TryParse(value, out check))
                            ((CheckBox)c).Checked = check;
                    }
                    else if (c is ComboBox && ((ComboBox)c).Items.Contains(value))
                        ((ComboBox)c).SelectedItem = value;
                    else
                        c.Text = value;
                }
                setParams(param_, c);
            }
        }

        public xParamDictionary getParams(Control control_)
        {
            return getParams(control_, new xParamDictionary());
        }

        /// <summary>
        /// Reads the tagged controls (at any depth) into param_: a name already there takes the
        /// control's value even when empty, a new name only a value that is not empty.
        /// </summary>
        public xParamDictionary getParams(Control control_, xParamDictionary param_)
        {
            foreach (Control c in control_.Controls)
            {
                if (c.Tag != null && c.Tag.ToString() != string.Empty)
                {
                    string value = c is CheckBox ? ((CheckBox)c).Checked.ToString() : c is ComboBox && ((ComboBox)c).SelectedItem != null ? ((ComboBox)c).SelectedItem.ToString() : c.Text;
                    if (param_.ContainsKey(c.Tag.ToString()))
                        param_[c.Tag.ToString()] = value;
                    else if (value != string.Empty)
                        param_.Add(c.Tag.ToString(), value);
                }
                getParams(c, param_);
            }
            return param_;
        }

        /// <summary>
        /// The parameters of a device type (device_type) or a connector type (internal_type): those a
        /// connector cannot start without, and the name and description of every device.
        /// </summary>
        public List<xParamInfo> xParamInfoList(string type_)
        {
            switch (type_)
            {
                case eInternalConnectorTypes.eClientSerial:
                    return Required("port_name", "baud_rate", "data_bits", "parity", "stop_bits", "flow_control");
                case eInternalConnectorTypes.eClientSocket:
                    return Required("host_name", "port_number");
                case eInternalConnectorTypes.eServerSocket:
                    return Required("port_number");
                case "Instrument":
                case "HostBilling":
                case "HostResults":
                case "OutBoundOrders":
                case "HostADT":
                case "HostOrders":
                case "InBoundResults":
                case "Tunnel":
                case "DataServer":
                case "Fax":
                    return Required("device_name", "device_descr");
                default:
                    return new List<xParamInfo>();
            }
        }

        private static List<xParamInfo> Required(params string[] names_)
        {
            var list = new List<xParamInfo>();
            foreach (string name in names_)
                list.Add(new xParamInfo { param = name, isRequired = true });
            return list;
        }
    }
}
