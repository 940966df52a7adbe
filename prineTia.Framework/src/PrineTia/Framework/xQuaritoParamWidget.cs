/*
 * Edits one device's settings and its device-specific parameters in a single panel. setParams
 * hands the general fields to xParamItems and can preselect the connector by its internal_type.
 * setChoices builds a table of parameter definitions and, for each parameter, a list of listbox
 * entries holding the current selections or value. getParams reads the connector, the general
 * fields and those entries back into a new xParamDictionary. Picking a parameter in cb_Choices
 * shows one of four editors stacked at the same spot, and the editors' handlers write back into
 * the shared entry lists. setChoices must run before getParams, because addNewParams walks dtQUARITO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
namespace prineTia.Framework
{
	public partial class xQuaritoParamWidget : UserControl
	{
		/// <summary>
		/// Fills and reads the general fields; both setParams and getParams pass this widget to it.
		/// </summary>
		xParamItems xparma = null;
		ConfigDb db = null;
		InstallDb dbi = null;
		/// <summary>
		/// Holds the stored values the parameter editors start from; set by setChoices and by the
		/// one-argument setParams.
		/// </summary>
		xParamDictionary thisQuaritoParams;
		/// <summary>
		/// Holds one row per parameter definition, with columns name, valuetype and object (the
		/// quaritoParam); cb_Choices binds to it, so a combo index is also a row index.
		/// </summary>
		DataTable dtQUARITO = null;
		/// <summary>
		/// Carries the internal_type of the connector just chosen in cb_Connector.
		/// </summary>
		public class ConnChangedArgs : EventArgs
		{
			public string connectorName { get; set; }
		}
		public event EventHandler<ConnChangedArgs> ConnectorChangedEvent;
		/// <summary>
		/// Starts true so that selection changes raised while cb_Connector is bound in initialize
		/// return early in ConnectorType_Changed; cleared at the end of initialize and set again
		/// around the programmatic selection in setParams.
		/// </summary>
		bool noFire = true;
		/// <summary>
		/// While true, the editor handlers ignore events. It starts true and is cleared only at the
		/// end of cb_Choices_SelectedIndexChanged, so no edit is recorded until a parameter has
		/// been shown, and refilling a list box does not overwrite the stored selections.
		/// </summary>
		bool indexChangeNoFire = true;
		/// <summary>
		/// Maps each parameter name to the editable state that addNewParams reads: one entry per
		/// choice for choice types, or a single entry named "Value" carrying the text for int and
		/// text types.
		/// </summary>
		private Dictionary<string, List<listbox>> m_paramValues = new Dictionary<string, List<listbox>>();
		public xQuaritoParamWidget(ConfigDb db_, InstallDb dbi_)
		{
			this.db = db_;
			this.dbi = dbi_;
			this.initialize();
		}
		/// <summary>
		/// Disables each control whose Tag appears in noedit, so "device_name" locks tb_Name; only
		/// direct child controls are checked, and those with a null Tag are skipped.
		/// </summary>
		public xQuaritoParamWidget(ConfigDb db_, InstallDb dbi_, string[] noedit)
		{
			this.db = db_;
			this.dbi = dbi_;
			this.initialize();
			foreach (Control c in this.Controls)
			{
				if (c.Tag == null) continue;
				if (Array.IndexOf(noedit, c.Tag.ToString()) != -1) c.Enabled = false;
			}
		}
		private void initialize()
		{
			this.InitializeComponent();
			this.xparma = new xParamItems();
			this.cb_LogLevel.DataSource = this.xparma.xParamLogLevel;
			this.cb_Connector.DataSource = this.dbi.installConnectors;
			this.cb_Connector.DisplayMember = "internal_type";
			// No connector is selected at first, so getParams leaves out module_subtype until the
			// user picks one or setParams selects one.
			this.cb_Connector.SelectedIndex = -1;
			this.lb_MultiChoice.Visible = false;
			this.lb_MultiChoice.Items.Clear();
			// Moves and sizes the multi-choice list box to match the single-choice one, so all
			// four editors share one spot and only Visible decides which one shows.
			this.lb_MultiChoice.Location = new System.Drawing.Point(376, 52);
			this.lb_MultiChoice.Size = new System.Drawing.Size(210, 108);
			this.lb_SingleChoice.Visible = false;
			this.lb_SingleChoice.Items.Clear();
			this.lb_SingleChoice.Location = new System.Drawing.Point(376, 52);
			this.lb_SingleChoice.Size = new System.Drawing.Size(210, 108);
			this.tb_int.Visible = false;
			this.tb_int.Text = string.Empty;
			this.tb_int.Location = new System.Drawing.Point(376, 52);
			this.tb_Text.Visible = false;
			this.tb_Text.Text = string.Empty;
			this.tb_Text.Location = new System.Drawing.Point(376, 52);
			this.tb_Text.Size = new System.Drawing.Size(252, 20);
			this.toolTip.SetToolTip(this.tb_Name, "Enter a unique Alias Device Name.");
			this.toolTip.SetToolTip(this.tb_Description, "Enter a description for this device.  This description will show\r\nup in xLab for the name of the device.");
			this.toolTip.SetToolTip(this.cb_LogLevel, "Set the Log Level for this Connector.\r\nUnless you are resolving an issue (like an Instrument or Host) you should set the Connectors' Log Level to 'Info'");
			this.toolTip.SetToolTip(this.cb_Connector, "The connector is how this Device communicates.  There are several choices\r\nand you choice will depend upon what the device is.\r\nClientSerial - Device communicates via a Serial (COM) Connection\r\nClientSocket - prineTia connects to an external network using an IP and Port\r\nServerSocket - Device connects to prineTia as an external socket\r\nClientFileIO - prineTia writes files to a specified Path\r\nServerFileIO - prineTia reads files from a specified Path\r\nPrintRaw - Used exclusively for Label Printing\r\nClientRest - prineTia communiates with the external device via a REST interface\r\nGraphicsPrinter - Used exclusively for prineTia Printing\r\nFax - Used exclusively for Faxing\r\nClientSftp - prineTia communication with the Device using an SFTP connection");
			this.toolTip.SetToolTip(this.tb_AuditSize, "prineTia creates a group of Audit Files for most devices.\r\nSetting the limit of these files keeps them from becoming too large.  Typicall setting is 500");
			this.toolTip.SetToolTip(this.ckb_Persistent, "When the Connector Type is ClientSocket or ClientSftp,\r\nthe Connetion can be made Persisten (meaning a connection to the Device is made and left connected) or\r\nNot Persistent (meaning when something needs to be done, a connction is made, data is sent or received, then the connection is closed");
			this.toolTip.SetToolTip(this.cb_Choices, "In some cases there are Device Specific Parameters that are required");
			this.noFire = false;
		}
		public void setParams(xParamDictionary param)
		{
			this.thisQuaritoParams = param;
			this.xparma.setParams(param, this);
		}
		/// <summary>
		/// Selects the connector whose internal_type matches while noFire is set, so
		/// ConnectorChangedEvent is not raised for this; when none matches, the current selection
		/// stays.
		/// </summary>
		public void setParams(xParamDictionary param, string internal_type)
		{
			this.noFire = true;
			var conn = dbi.installConnectors.Find(x => x.internal_type == internal_type);
			if (conn != null) this.cb_Connector.SelectedItem = conn;
			this.noFire = false;
			this.xparma.setParams(param, this);
		}
		/// <summary>
		/// Builds the result in three steps: module_subtype from the selected connector, then the
		/// general fields from xParamItems, then the device-specific parameters through
		/// addNewParams, which overwrites any keys already present with the same names.
		/// </summary>
		public xParamDictionary getParams()
		{
			xParamDictionary param = new xParamDictionary();
			if (this.cb_Connector.SelectedItem != null)
				param.Add("module_subtype", ((xConnector)this.cb_Connector.SelectedItem).internal_type);
			param = this.xparma.getParams(this, param);
			return this.addNewParams(param);
		}
		/// <summary>
		/// Rebuilds dtQUARITO and adds the editor state for each definition to m_paramValues; because
		/// Add throws on an existing key, each parameter name must not be there yet.
		/// </summary>
		public void setChoices(quaritoParamDictionary tpmparams, xParamDictionary xparam)
		{
			this.thisQuaritoParams = xparam;
			this.dtQUARITO = new DataTable();
			DataColumn dc = new DataColumn("name", typeof(string));
			this.dtQUARITO.Columns.Add(dc);
			dc = new DataColumn("valuetype", typeof(eParamValueTypes));
			this.dtQUARITO.Columns.Add(dc);
			dc = new DataColumn("object", typeof(quaritoParam));
			this.dtQUARITO.Columns.Add(dc);

			// The DataSource has to be cleared first, because Items of a data-bound combo box
			// cannot be modified.
			this.cb_Choices.DataSource = null;
			this.cb_Choices.Items.Clear();

			foreach (var keyvalue in tpmparams)
			{
				DataRow dr = this.dtQUARITO.NewRow();
				dr["name"] = keyvalue.Key;
				quaritoParam x = keyvalue.Value;
				dr["valuetype"] = x.valuetype;
				dr["object"] = x;
				this.dtQUARITO.Rows.Add(dr);
				switch ((eParamValueTypes)dr["valuetype"])
				{
					case eParamValueTypes.mChoice:
						List<listbox> valmchoice = new List<listbox>();
						foreach (string s in x.choices)
						{
							// Splits the stored value on a bare '|' with no trimming; with choices
							// A, B, C and a stored "A|C", A and C start selected and B does not.
							if (Array.IndexOf(thisQuaritoParams.ParamString(dr["name"].ToString(), " | ").Split('|'), s) == -1) valmchoice.Add(new listbox(s, false));
							else valmchoice.Add(new listbox(s, true));
						}
						this.m_paramValues.Add(dr["name"].ToString(), valmchoice);
						break;
					case eParamValueTypes.sChoice:
						List<listbox> valschoice = new List<listbox>();
						foreach (string s in x.choices)
						{
							// Only the choice exactly equal to the stored string starts selected;
							// if none matches, nothing is selected.
							if (s == thisQuaritoParams.ParamString(dr["name"].ToString(), "")) valschoice.Add(new listbox(s, true));
							else valschoice.Add(new listbox(s, false));
						}
						this.m_paramValues.Add(dr["name"].ToString(), valschoice);
						break;
					case eParamValueTypes.tBool:
						List<listbox> valbl = new List<listbox>();
						foreach (string s in x.choices)
						{
							if (s == thisQuaritoParams.ParamString(dr["name"].ToString(), "")) valbl.Add(new listbox(s, true));
							else valbl.Add(new listbox(s, false));
						}
						this.m_paramValues.Add(dr["name"].ToString(), valbl);
						break;
					case eParamValueTypes.tInt:
						List<listbox> valti = new List<listbox>();
						// The entry starts with selected false, so its text is reported only after
						// the text box has validated it.
						valti.Add(new listbox("Value", thisQuaritoParams.ParamString(dr["name"].ToString(), " ")));
						this.m_paramValues.Add(dr["name"].ToString(), valti);
						break;
					case eParamValueTypes.tText:
						List<listbox> valtt = new List<listbox>();
						valtt.Add(new listbox("Value", thisQuaritoParams.ParamString(dr["name"].ToString(), " ")));
						this.m_paramValues.Add(dr["name"].ToString(), valtt);
						break;
				}
			}
			// With no parameter definitions, the selector and its label are hidden.
			if (this.dtQUARITO.Rows.Count == 0)
			{
				this.cb_Choices.Visible = false;
				this.lbl_Parameters.Visible = false;
			}
			else
			{
				this.lbl_Parameters.Visible = true;
				this.cb_Choices.Visible = true;
				this.cb_Choices.DataSource = this.dtQUARITO;
				this.cb_Choices.DisplayMember = "name";
				// Selecting the first row shows that parameter's editor through
				// cb_Choices_SelectedIndexChanged, which also clears indexChangeNoFire.
				this.cb_Choices.SelectedIndex = 0;
			}
		}
		/// <summary>
		/// For each parameter row, turns its entries into one string and writes it under the
		/// parameter name. An existing key is always overwritten, even with an empty string, while
		/// a missing key is added only when the string is non-empty.
		/// </summary>
		private xParamDictionary addNewParams(xParamDictionary param_)
		{
			foreach (DataRow dr in this.dtQUARITO.Rows)
			{
				quaritoParam x = (quaritoParam)dr["object"];
				switch ((eParamValueTypes)dr["valuetype"])
				{
					case eParamValueTypes.mChoice:
						List<listbox> valmchoice = this.m_paramValues[dr["name"].ToString()];
						string val = string.Empty;
						foreach (listbox l in valmchoice)
						{
							if (l.selected)
							{
								// Joins the selected choices in list order; with A and C selected
								// out of A, B, C the result is "A|C", the same form setChoices
								// splits again.
								if (val != string.Empty) val += "|";
								val += l.item;
							}
						}
						if (param_.ContainsKey(dr["name"].ToString()))
						{
							param_[dr["name"].ToString()] = val;
						}
						else
						{
							if (val != string.Empty)
							{
								param_.Add(dr["name"].ToString(), val);
							}
						}
						break;
					case eParamValueTypes.sChoice:
						List<listbox> valschoice = this.m_paramValues[dr["name"].ToString()];
						string sval = string.Empty;
						// If several entries were flagged, the last one in list order wins.
						foreach (listbox l in valschoice)
						{
							if (l.selected)
							{
								sval = l.item;
							}
						}
						if (param_.ContainsKey(dr["name"].ToString()))
						{
							param_[dr["name"].ToString()] = sval;
						}
						else
						{
							if (sval != string.Empty)
							{
								param_.Add(dr["name"].ToString(), sval);
							}
						}
						break;
					case eParamValueTypes.tBool:
						List<listbox> valbl = this.m_paramValues[dr["name"].ToString()];
						string val1 = string.Empty;
						foreach (listbox l in valbl)
						{
							if (l.selected)
							{
								val1 = l.item;
							}
						}
						if (param_.ContainsKey(dr["name"].ToString()))
						{
							param_[dr["name"].ToString()] = val1;
						}
						else
						{
							if (val1 != string.Empty)
							{
								param_.Add(dr["name"].ToString(), val1);
							}
						}
						break;
					case eParamValueTypes.tInt:
						List<listbox> valti = this.m_paramValues[dr["name"].ToString()];
						string val2 = string.Empty;
						// An int or text value is taken only when its entry is flagged, which
						// happens only in the Validating handlers, so an unedited value gives an
						// empty string.
						foreach (listbox l in valti)
						{
							if (l.selected)
							{
								val2 = l.value;
							}
						}
						if (param_.ContainsKey(dr["name"].ToString()))
						{
							param_[dr["name"].ToString()] = val2;
						}
						else
						{
							if (val2 != string.Empty)
							{
								param_.Add(dr["name"].ToString(), val2);
							}
						}
						break;
					case eParamValueTypes.tText:
						List<listbox> valtt = this.m_paramValues[dr["name"].ToString()];
						string val3 = string.Empty;
						foreach (listbox l in valtt)
						{
							if (l.selected)
							{
								val3 = l.value;
							}
						}
						if (param_.ContainsKey(dr["name"].ToString()))
						{
							param_[dr["name"].ToString()] = val3;
						}
						else
						{
							if (val3 != string.Empty)
							{
								param_.Add(dr["name"].ToString(), val3);
							}
						}
						break;
				}
			}
			return param_;
		}
		/// <summary>
		/// Shows the editor for the parameter selected in cb_Choices and loads it from
		/// m_paramValues, holding indexChangeNoFire true so that the list-box changes made here are
		/// not recorded back.
		/// </summary>
		private void cb_Choices_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Happens while the DataSource is being replaced in setChoices.
			if (this.cb_Choices.SelectedIndex == -1) return;
			this.indexChangeNoFire = true;
			DataRow dr = this.dtQUARITO.Rows[this.cb_Choices.SelectedIndex];
			quaritoParam x = (quaritoParam)dr["object"];
			switch ((eParamValueTypes)dr["valuetype"])
			{
				case eParamValueTypes.mChoice:
					this.lb_MultiChoice.Items.Clear();
					List<listbox> valmchoice = this.m_paramValues[dr["name"].ToString()];
					foreach(listbox l in valmchoice)
					{
						this.lb_MultiChoice.Items.Add(l.item);
						// Adding to SelectedItems marks the item selected in the MultiSimple list
						// box, restoring each flagged choice.
						if (l.selected) this.lb_MultiChoice.SelectedItems.Add(l.item);
					}
					this.lb_MultiChoice.Visible = true;
					this.lb_SingleChoice.Visible = false;
					this.tb_int.Visible = false;
					this.tb_Text.Visible = false;
					break;
				case eParamValueTypes.sChoice:
					this.lb_SingleChoice.Items.Clear();
					List<listbox> valschoice = this.m_paramValues[dr["name"].ToString()];
					int i = 0;
					foreach(listbox l in valschoice)
					{
						this.lb_SingleChoice.Items.Add(l.item);
						if (l.selected) this.lb_SingleChoice.SelectedIndex = i;
						i++;
					}
					this.lb_SingleChoice.Visible = true;
					this.lb_MultiChoice.Visible = false;
					this.tb_int.Visible = false;
					this.tb_Text.Visible = false;
					break;
				// Yes/no parameters reuse the single-choice list box, which is why
				// lb_SingleChoice_SelectedIndexChanged serves both types.
				case eParamValueTypes.tBool:
					this.lb_SingleChoice.Items.Clear();
					List<listbox> valbt = this.m_paramValues[dr["name"].ToString()];
					int n = 0;
					foreach (listbox l in valbt)
					{
						this.lb_SingleChoice.Items.Add(l.item);
						if (l.selected) this.lb_SingleChoice.SelectedIndex = n;
						n++;
					}
					this.lb_SingleChoice.Visible = true;
					this.lb_MultiChoice.Visible = false;
					this.tb_int.Visible = false;
					this.tb_Text.Visible = false;
					break;
				case eParamValueTypes.tInt:
					List<listbox> valti = this.m_paramValues[dr["name"].ToString()];
					this.tb_int.Text = valti[0].value;
					this.tb_int.Visible = true;
					this.lb_MultiChoice.Visible = false;
					this.lb_SingleChoice.Visible = false;
					break;
				case eParamValueTypes.tText:
					List<listbox> valtt = this.m_paramValues[dr["name"].ToString()];
					this.tb_Text.Text = valtt[0].value;
					this.tb_Text.Visible = true;
					this.lb_MultiChoice.Visible = false;
					this.lb_SingleChoice.Visible = false;
					this.tb_int.Visible = false;
					break;
			}
			this.indexChangeNoFire = false;
		}
		/// <summary>
		/// Raises ConnectorChangedEvent with the new connector's internal_type unless noFire is
		/// set.
		/// </summary>
		private void ConnectorType_Changed(object sender, EventArgs e)
		{
			if (this.noFire) return;
			ConnChangedArgs cargs = new ConnChangedArgs();
			cargs.connectorName = ((xConnector)this.cb_Connector.SelectedItem).internal_type;
			this.OnConnectorChanged(cargs);
		}
		protected virtual void OnConnectorChanged(ConnChangedArgs e)
		{
			// Copying the delegate to a local first means a handler removed between the null check
			// and the call cannot make the call hit null.
			EventHandler<ConnChangedArgs> handler = ConnectorChangedEvent;
			if (handler != null)
			{
				handler(this, e);
			}
		}
		/// <summary>
		/// Clears every flag of the current parameter, then sets the one whose text matches the
		/// selected item, so at most one choice is flagged.
		/// </summary>
		private void lb_SingleChoice_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.indexChangeNoFire) return;
			DataRow dr = this.dtQUARITO.Rows[this.cb_Choices.SelectedIndex];
			quaritoParam x = (quaritoParam)dr["object"];
			List<listbox> valschoice = this.m_paramValues[dr["name"].ToString()];
			foreach (listbox l in valschoice) l.selected = false;
			listbox lselected = valschoice.Find(lb => lb.item == (string)this.lb_SingleChoice.SelectedItem);
			if (lselected != null) lselected.selected = true;
		}
		/// <summary>
		/// Rebuilds the flags from the whole current selection rather than from the single changed
		/// item, so the entries always mirror the list box.
		/// </summary>
		private void lb_MultiChoice_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.indexChangeNoFire) return;
			DataRow dr = this.dtQUARITO.Rows[this.cb_Choices.SelectedIndex];
			quaritoParam x = (quaritoParam)dr["object"];
			List<listbox> valmchoice = this.m_paramValues[dr["name"].ToString()];
			foreach (listbox l in valmchoice) l.selected = false;
			ListBox.SelectedObjectCollection coll = this.lb_MultiChoice.SelectedItems;
			foreach(var item in coll)
			{
				listbox lselected = valmchoice.Find(lb => lb.item == item.ToString());
				if (lselected != null) lselected.selected = true;
			}
		}
		private void tb_int_Validating(object sender, CancelEventArgs e)
		{
			if (this.indexChangeNoFire) return;
			this.err.SetError(this.tb_int, "");
			int x;
			// Int32.TryParse accepts a sign and surrounding white space, so " 42" passes and is
			// stored as typed, not as the parsed number.
			if(Int32.TryParse(this.tb_int.Text, out x))
			{
				DataRow dr = this.dtQUARITO.Rows[this.cb_Choices.SelectedIndex];
				quaritoParam xt = (quaritoParam)dr["object"];
				List<listbox> valti = this.m_paramValues[dr["name"].ToString()];
				valti[0].value = this.tb_int.Text;
				valti[0].selected = true;
			}
			else
			{
				this.err.SetError(this.tb_int, "Value must be and integer");
				// Cancelling keeps focus in the text box until the value parses.
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Accepts any text and stores it for the current parameter; the designer limits it to 100
		/// characters.
		/// </summary>
		private void tb_Text_Validating(object sender, CancelEventArgs e)
		{
			if (this.indexChangeNoFire) return;
			DataRow dr = this.dtQUARITO.Rows[this.cb_Choices.SelectedIndex];
			quaritoParam x = (quaritoParam)dr["object"];
			List<listbox> valtt = this.m_paramValues[dr["name"].ToString()];
			valtt[0].value = this.tb_Text.Text;
			valtt[0].selected = true;
		}
		/// <summary>
		/// Holds the editor state for one choice or one free value: item is the displayed choice
		/// (or "Value"), selected says whether it is chosen or has been edited, and value holds the
		/// text for int and text parameters.
		/// </summary>
		private class listbox
		{
			public string item;
			public bool selected;
			public string value;
			public listbox(string item_, bool selected_)
			{
				this.item = item_;
				this.selected = selected_;
			}
			public listbox(string item_, string value_)
			{
				this.item = item_;
				this.value = value_;
			}
		}
	}
}
