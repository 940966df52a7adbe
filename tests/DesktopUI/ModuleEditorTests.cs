// Tests of the module editor (069's ModuleList with 012's xQuaritoCreateEditWidget): Accept saves a
// new module and its connector as the engine reads them, an edit saves over them, and a required
// parameter left empty stops Accept.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using prineTia.DesktopUI;
using prineTia.Framework;
using prineTia.Tests;
using SQLite;
using Xunit;

namespace DesktopUI.Tests
{
    /// <summary>
    /// Tests in the "X display" collection run one at a time and share the Xvfb fixture, which must
    /// set DISPLAY before the first control is made.
    /// </summary>
    [Collection("X display")]
    public class ModuleEditorTests
    {
        /// <summary>
        /// xunit builds a new instance for each test, so every test starts from its own ConfigDb
        /// seeded with the engine's name and uid rows.
        /// </summary>
        ConfigDb m_db = TestDb.Open("insert into info values ('engine_name', 'lab1', '')", "insert into info values ('engine_uid', '6f1c2a3e-0000-4000-8000-000000000015', '')");
        InstallDb m_dbi;
        ModuleList m_host;

        public ModuleEditorTests()
        {
            // Creates xInstall.db beside the config db from the two scripts next to the test
            // assembly, running them in that order. The using closes this connection before
            // InstallDb opens the same file.
            using (var idb = new SQLiteConnection(Path.Combine(m_db.DatabaseDir, "xInstall.db"), true))
                foreach (string file in new[] { "xInstall.sql", "xInstall-catalogue.sql" })
                    TestDb.Exec(idb, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)));
            m_dbi = new InstallDb(Path.Combine(m_db.DatabaseDir, "xInstall.db"));
            m_host = new ModuleList(m_db, m_dbi, new dbHelper(m_db.DatabaseDir));
        }

        /// <summary>
        /// Depth-first search: each child is checked, then its descendants, before the next
        /// sibling; the first match or null is returned. A predicate is needed because the
        /// parameter boxes are found by Tag, not by Name.
        /// </summary>
        static T Find<T>(Control parent_, Func<T, bool> match_) where T : Control
        {
            foreach (Control c in parent_.Controls)
            {
                if (c is T && match_((T)c))
                    return (T)c;
                T found = Find(c, match_);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Fills the editor as a user would (name, description, ServerSocket on port_, download_type Auto) and presses Accept.
        /// </summary>
        Form Accept(quaritoModuleCollection module_, string port_)
        {
            Form editor = m_host.Editor(module_);
            editor.Show();
            Find<TextBox>(editor, (c) => c.Name == "tb_Name").Text = "Astm1";
            Find<TextBox>(editor, (c) => c.Name == "tb_Description").Text = "bench 1";
            // Takes the index of ServerSocket in installConnectors, which holds only while the box
            // lists connectors in that same order.
            Find<ComboBox>(editor, (c) => c.Name == "cb_Connector").SelectedIndex = m_dbi.installConnectors.FindIndex((c) => c.internal_type == "ServerSocket");
            Find<ListBox>(editor, (c) => c.Name == "lb_SingleChoice").SelectedItem = "Auto";
            // The port box is matched by its Tag, the parameter name the connector's value is
            // later read back under.
            Find<TextBox>(editor, (c) => "port_number".Equals(c.Tag)).Text = port_;
            // Returns the editor even when Accept refuses, so the caller can read its feedback
            // label.
            Find<Button>(editor, (c) => c.Name == "btn_Accept").PerformClick();
            return editor;
        }

        [Fact]
        public void AcceptSavesTheModuleAndItsConnectorAsTheEngineReadsThem()
        {
            Accept(m_host.NewModule(m_dbi.ReadAlliModules().Single((m) => m.module_root == "GenericASTM")), "7301");

            // Assert.Single fails on zero or on more than one translator, so one Accept must save
            // exactly one.
            xModule translator = Assert.Single(m_db.ReadModuleInfo("system", ModuleType.translator));
            Assert.Equal("qt_GenericASTM1 GenericASTM prineTia.Translator.GenericASTM.dll bench 1", $"{translator.module_name} {translator.module_subtype} {translator.image_name} {translator.description}");
            Assert.Equal("Auto", m_db.ReadParams("translator", "GenericASTM", translator.module_name)["download_type"]);
            xModule connector = m_db.ReadConnector(translator.module_name);
            // The connector is found through its translator's name, and its own name, subtype and
            // image are checked.
            Assert.Equal("cnGenericASTM1 ServerSocket prineTia.Connector.ServerSocket.dll", $"{connector.module_name} {connector.module_subtype} {connector.image_name}");
            Assert.Equal("7301", m_db.ReadParams("connector", "ServerSocket", connector.module_name)["port_number"]);

            // Edited: the same rows take the new values.
            Accept(m_host.ReadModule(translator.module_name), "7302");
            // The same uid shows the edit updated the existing connector row instead of inserting
            // another.
            Assert.Equal(connector.module_uid, m_db.ReadConnector(translator.module_name).module_uid);
            Assert.Equal("7302", m_db.ReadParams("connector", "ServerSocket", connector.module_name)["port_number"]);
        }

        [Fact]
        public void AcceptRefusesAnEmptyRequiredParameterAndSavesNothing()
        {
            // The port is left empty, and port_number is a required parameter.
            Form editor = Accept(m_host.NewModule(m_dbi.ReadAlliModules().Single((m) => m.module_root == "GenericASTM")), "");

            Label feedback = Find<Label>(editor, (c) => c.Name == "lbl_Feedback");
            Assert.True(feedback.Visible);
            Assert.Equal("port_number Item cannot be blank", feedback.Text);
            // A separate connection counts module and param rows together. A total of 0 shows that
            // neither table got a row, not even part of a save.
            using (var db = new SQLiteConnection(m_db.DatabasePath, true))
                Assert.Equal(0, db.ExecuteScalar<int>("select (select count(*) from module) + (select count(*) from param)"));
        }
    }
}
