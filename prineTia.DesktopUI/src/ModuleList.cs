/*
 * The desktop configuration program's window: the modules of prineTia.db (dbHelper.readModules,
 * the modules with a device_type) and the kinds of module the install catalogue lists. Edit and New
 * open the module editor (xQuaritoCreateEditWidget) in a dialog; its Accept saves the module, its
 * connector and their params through dbHelper, its Cancel closes the dialog and changes nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using prineTia.Framework;
using prineTia.QuaritoMapping;

namespace prineTia.DesktopUI
{
    public class ModuleList : Form
    {
        /// <summary>
        /// ConfigDb reads and saves modules, connectors and params, InstallDb supplies the module
        /// kinds and install connectors, and dbHelper lists modules, checks names and reads params.
        /// </summary>
        private ConfigDb m_db;
        private InstallDb m_dbi;
        private dbHelper m_dbh;

        /// <summary>
        /// Holds module names as plain strings, and the Edit handler casts SelectedItem back to
        /// string.
        /// </summary>
        private ListBox lb_Modules = new ListBox { Location = new Point(12, 30), Size = new Size(260, 200) };
        /// <summary>
        /// DropDownList allows only catalogue entries; each item is an iModules object, and the New
        /// handler casts SelectedItem to that type.
        /// </summary>
        private ComboBox cb_Kinds = new ComboBox { Location = new Point(290, 30), Size = new Size(180, 21), DropDownStyle = ComboBoxStyle.DropDownList };
        private Button btn_Edit = new Button { Location = new Point(12, 240), Size = new Size(75, 23), Text = "Edit" };
        private Button btn_New = new Button { Location = new Point(290, 60), Size = new Size(75, 23), Text = "New" };

        public ModuleList(ConfigDb db_, InstallDb dbi_, dbHelper dbh_)
        {
            m_db = db_;
            m_dbi = dbi_;
            m_dbh = dbh_;
            this.Text = "prineTia Modules";
            this.ClientSize = new Size(490, 280);
            this.Controls.Add(new Label { Location = new Point(12, 10), AutoSize = true, Text = "Modules" });
            this.Controls.Add(new Label { Location = new Point(290, 10), AutoSize = true, Text = "New module of kind" });
            this.Controls.AddRange(new Control[] { lb_Modules, cb_Kinds, btn_Edit, btn_New });
            cb_Kinds.DataSource = m_dbi.ReadAlliModules();
            cb_Kinds.DisplayMember = "module_root";
            // Both handlers hand the build step to Open as a delegate, so an exception while
            // reading or creating the module is caught there and shown instead of escaping the
            // click.
            btn_Edit.Click += (s, e) => Open(() => ReadModule((string)lb_Modules.SelectedItem));
            btn_New.Click += (s, e) => Open(() => NewModule((iModules)cb_Kinds.SelectedItem));
            FillModules();
        }

        private void FillModules()
        {
            lb_Modules.Items.Clear();
            foreach (qModule m in m_dbh.readModules())
                lb_Modules.Items.Add(m.module_name);
        }

        /// <summary>
        /// Builds the module, shows its editor modally and refills the list once the dialog closes,
        /// whether it was accepted or cancelled. An exception thrown by module_ or while creating
        /// the editor skips both steps and shows its message under the window's title.
        /// </summary>
        private void Open(Func<quaritoModuleCollection> module_)
        {
            try
            {
                Editor(module_()).ShowDialog(this);
                FillModules();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, this.Text);
            }
        }

        /// <summary>
        /// A module of the catalogue's kind, named after it ("cn" + the name after its first three
        /// characters names the connector Accept makes); no connector chosen yet.
        /// </summary>
        public quaritoModuleCollection NewModule(iModules kind_)
        {
            // Picks the first free number: for root tcp with qt_tcp1 and qt_tcp2 taken, n goes 1,
            // 2, 3 and the loop ends at qt_tcp3.
            string name;
            int n = 1;
            while (m_dbh.moduleExists(name = "qt_" + kind_.module_root + n, out _))
                n++;
            // Status New makes Save run the kind's initialization after saving. The module is
            // enabled, sits under the parent system and gets a fresh uid, and its connector params
            // start from the defaults.
            return new quaritoModuleCollection
            {
                module = new xModule { enabled = true, module_type = "translator", module_subtype = kind_.module_root, module_name = name, parent_module_name = "system", image_name = kind_.image_name, module_uid = Guid.NewGuid(), description = kind_.description },
                module_param = new xParamDictionary { { "device_type", kind_.module_type } },
                connector = new xConnector(),
                connector_param = m_db.ReadDefaultConnectorParams(),
                status = eoModuleStatus.New,
                root_name = kind_.module_root,
            };
        }

        public quaritoModuleCollection ReadModule(string name_)
        {
            // Module and connector are both read under the module's name, and status Existing
            // keeps Save from running initialization.
            var m = new quaritoModuleCollection { module = m_db.ReadModule(name_), module_connector = m_db.ReadConnector(name_), status = eoModuleStatus.Existing };
            m.module_param = new xParamDictionary(m_dbh.readParam(name_));
            // The install connector is matched on the stored connector's image_name, and with no
            // match a new empty xConnector is used so the editor still gets a connector object.
            m.connector = m_dbi.installConnectors.Find((c) => c.image_name == m.module_connector.image_name) ?? new xConnector();
            // Connector params are stored under the connector's own module_name, not under the
            // module's.
            m.connector_param = new xParamDictionary(m_dbh.readParam(m.module_connector.module_name));
            // The root name comes from the install database, looked up by the module's image_name.
            m.root_name = m_dbi.GetRootName(m.module.image_name);
            return m;
        }

        /// <summary>
        /// The editor in a dialog: Accept saves and closes it, Cancel closes it.
        /// </summary>
        public Form Editor(quaritoModuleCollection module_)
        {
            var editor = new xQuaritoCreateEditWidget(m_db, m_dbi, module_);
            // The dialog is titled with the module name and sizes itself to fit the editor.
            var dialog = new Form { Text = module_.module.module_name, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            dialog.Controls.Add(editor);
            editor.LeaveEvent += (s, e) =>
            {
                // Only an Accept leave saves, and saving happens before the dialog closes; any
                // other reason just closes it with Cancel.
                if (e.LeaveReason == "Accept")
                    Save(editor.OrigionalModule, editor.NewModule);
                dialog.DialogResult = e.LeaveReason == "Accept" ? DialogResult.OK : DialogResult.Cancel;
                dialog.Close();
            };
            return dialog;
        }

        private void Save(quaritoModuleCollection orig_, quaritoModuleCollection m_)
        {
            // An edited module keeps the connector it had (its name and uid), whatever Accept named it.
            if (orig_.module_connector != null)
            {
                m_.module_connector.module_name = orig_.module_connector.module_name;
                m_.module_connector.module_uid = orig_.module_connector.module_uid;
            }
            // The device_descr param becomes the module's description, and the current description
            // is passed as the fallback value.
            m_.module.description = m_.module_param.ParamString("device_descr", m_.module.description);
            m_db.InsertOrReplaceModule(m_.module);
            m_db.InsertOrReplaceModule(m_.module_connector);
            // Params are written one row per key: module params under the module's name, connector
            // params under the connector's name.
            SaveParams(m_.module.module_name, m_.module_param);
            SaveParams(m_.module_connector.module_name, m_.connector_param);
            // Initialization runs only for new modules, and only after the module, the connector
            // and all params are saved.
            if (m_.status == eoModuleStatus.New)
                new xDeviceBase().InvokeInitialization(m_.root_name, m_.module.module_name);
        }

        private void SaveParams(string module_, xParamDictionary params_)
        {
            foreach (var kvp in params_)
                m_db.InsertOrReplaceParam(new xParam { module_name = module_, name = kvp.Key, value = kvp.Value });
        }
    }
}
