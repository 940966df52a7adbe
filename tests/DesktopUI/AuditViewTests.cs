// Tests of the audit viewer (085 ViewLogs): it lists the audit files AuditLog writes in its folder,
// fills its grid with the chosen one, and its Search hides the rows whose chosen field lacks the
// text (in any case) until Clear shows them again.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using C1.Win.C1FlexGrid;
using prineTia.Framework;
using prineTia.Tests;
using prineTia.ViewLogs;
using Xunit;

namespace DesktopUI.Tests
{
    [Collection("X display")]
    public class AuditViewTests
    {
        const string Hl7 = "MSH|^~\\&|LAB|FAC|HOST|HFAC|20240102103000||ORU^R01|MSG1|P|2.3\rPID|1|EXT1|INT456||Doe^John||19800101000000|M\rOBR|1|PL1||CBC^Blood count^L\r";
        const string Astm = "H|\\^&|||LAB1\rP|1||LAB7||Brown^Ray\rO|1|SID1||^^^GLU\rL|1|N\r";

        static void Invoke(ViewLogs view_, string handler_)
        {
            typeof(ViewLogs).GetMethod(handler_, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view_, new object[] { null, EventArgs.Empty });
        }

        static T Find<T>(ViewLogs view_, string name_) where T : Control => (T)view_.Controls.Find(name_, true).Single();

        /// <summary>
        /// The grid's data rows (all, or only the visible ones), each as the given columns joined by spaces.
        /// </summary>
        static string[] Rows(ViewLogs view_, bool fVisibleOnly_, params string[] cols_)
        {
            var grid = Find<C1FlexGrid>(view_, "fg_queue");
            return Enumerable.Range(1, grid.Rows.Count - 1).Where((i) => !fVisibleOnly_ || grid.Rows[i].Visible)
                .Select((i) => string.Join(" ", cols_.Select((c) => grid.Rows[i][c]))).ToArray();
        }

        /// <summary>
        /// Chooses the named log in the drop-down and closes it, as a user would; returns the grid rows' entries.
        /// </summary>
        static AuditQueEntry[] Pick(ViewLogs view_, string name_)
        {
            var box = Find<ComboBox>(view_, "gcb_Selections");
            box.SelectedIndex = box.Items.Cast<object>().ToList().FindIndex((i) => box.GetItemText(i) == name_);
            Invoke(view_, "gcb_Selections_DropDownClosed");
            var grid = Find<C1FlexGrid>(view_, "fg_queue");
            return Enumerable.Range(1, grid.Rows.Count - 1).Select((i) => (AuditQueEntry)grid.Rows[i]["object"]).ToArray();
        }

        /// <summary>
        /// Searches text_ by the given radio button; returns the mrn of the rows left visible, then presses Clear.
        /// </summary>
        static string Search(ViewLogs view_, string by_, string text_)
        {
            Find<RadioButton>(view_, by_).Checked = true;
            Find<TextBox>(view_, "tb_AuditSearch").Text = text_;
            Invoke(view_, "btn_AuditSearch_Click");
            string shown = string.Join(",", Rows(view_, true, "mrn"));
            Invoke(view_, "btn_ExitAuditLog_Click");
            return shown;
        }

        static string Text(PacketBuffer pb_) => pb_.GetRangeCopyAsString(0, pb_.Length);

        [Fact]
        public void ListsTheAuditFilesShowsTheChosenOneAndSearchesItsRows()
        {
            ConfigDb db = TestDb.Open();
            var audit = new AuditLog(null, "Lab1");
            var hl7 = new xHL7Storage();
            hl7.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(Hl7), false), true);
            audit.CreateAuditQue(hl7, "INT456", "PL1", "Doe^John", 10);
            var astm = new xAstmStorage();
            astm.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(Astm), false), true);
            audit.CreateAuditQue(astm, "LAB7", "SID1", "Brown^Ray", 10);
            audit.CreateAuditError("Order SID9 names no patient", 10);
            audit.CreateAuditFile("results.csv read", 10);
            ConfigDb.CloseInstance();   // the viewer opens the ConfigDb instance itself

            var view = new ViewLogs(new[] { "--db-path=" + db.DatabasePath });
            var box = Find<ComboBox>(view, "gcb_Selections");
            Assert.Equal(new[] { "Audit Log", "Error Log", "File Audit" }, box.Items.Cast<object>().Skip(1).Select((i) => box.GetItemText(i)).OrderBy((n) => n));

            var rows = Pick(view, "Audit Log");
            Assert.Equal(new[] { "INT456 PL1 Doe^John", "LAB7 SID1 Brown^Ray" }, Rows(view, false, "mrn", "sampleid", "name"));
            Assert.Equal(AuditQueEntry.TypeStorage.storageMessage, rows[0].StorageType);
            Assert.Equal(Hl7, Text(rows[0].StorageHL7.Serialize(new PacketBuffer())));
            Assert.Equal(AuditQueEntry.TypeStorage.storageAstm, rows[1].StorageType);
            Assert.Equal(Astm, Text(rows[1].StorageAstm.Serialize(new PacketBuffer())));

            Assert.Equal("INT456", Search(view, "rb_ByName", "doe"));
            Assert.Equal("", Search(view, "rb_ByName", "nobody"));
            Assert.Equal("LAB7", Search(view, "rb_ByMrn", "lab"));
            Assert.Equal("INT456", Search(view, "rb_BySampleId", "pl1"));
            Assert.Equal(new[] { "INT456", "LAB7" }, Rows(view, true, "mrn"));

            Assert.Equal(AuditQueEntry.TypeStorage.storageText, Assert.Single(Pick(view, "Error Log")).StorageType);
            Assert.Equal(new[] { "Order SID9 names no patient" }, Rows(view, false, "data"));
            Pick(view, "File Audit");
            Assert.Equal(new[] { "results.csv read" }, Rows(view, false, "data"));
        }
    }
}
