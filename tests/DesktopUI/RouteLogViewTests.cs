// Tests of the route log viewer (069 xLate_ViewLog): for the chosen route it reads the source and
// destination modules' <module>-Log.db, where the translators write them, and fills its grids.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using C1.Win.C1FlexGrid;
using prineTia.DesktopUI;
using prineTia.Framework;
using prineTia.Tests;
using Xunit;

namespace DesktopUI.Tests
{
    /// <summary>
    /// Shares the one Xvfb display with the other screen tests and runs serially with them.
    /// </summary>
    [Collection("X display")]
    public class RouteLogViewTests
    {
        /// <summary>
        /// Writes one HL7LogEntry, made from the given segment lines and Status, to
        /// &lt;module&gt;-Log.db in the database folder, the file the viewer reads for that module.
        /// </summary>
        static void Log(ConfigDb db_, string module_, string status_, params string[] lines_)
        {
            var log = new DiskBackedSyncList<HL7LogEntry>(null, Path.Combine(db_.DatabaseDir, module_ + "-Log.db"));
            var storage = new HL7StringStorage(lines_.ToList()) { Status = status_ };
            log.WriteToDiskOnly(new HL7LogEntry { MessageUid = System.Guid.NewGuid(), ContainerXwmType = typeof(HL7LogEntry).AssemblyQualifiedName, Storage = storage });
        }

        /// <summary>
        /// Row 0 of the grid is its header, so data rows run from 1 to Count - 1. Each cell is read
        /// as a string.
        /// </summary>
        static string[] Rows(Control view_, string grid_, string col_)
        {
            var grid = (C1FlexGrid)view_.Controls.Find(grid_, true).Single();
            return Enumerable.Range(1, grid.Rows.Count - 1).Select((i) => (string)grid.Rows[i][col_]).ToArray();
        }

        [Fact]
        public void ChosenRouteShowsTheLogsOfItsSourceAndDestination()
        {
            // LabA is the route's source and HostA its destination. Both are enabled translators
            // under system.
            ConfigDb db = TestDb.Open(
                "insert into info values ('engine_name', 'lab1', '')",
                "insert into module values (1, 1, 'translator', 'LabPakResultsIn', 'LabA', 'system', 'x.dll', null, null, 'a1a1a1a1-0000-4000-8000-000000000001', 'Lab A')",
                "insert into module values (1, 2, 'translator', 'LabPakOrdersOut', 'HostA', 'system', 'y.dll', null, null, 'a2a2a2a2-0000-4000-8000-000000000001', 'Host A')",
                "insert into route values (1, 'LabA', 'HostA', 'Lab A to Host A')");
            // LabA gets two messages, the second with no PID segment. HostA gets one, the copy of
            // the first.
            Log(db, "LabA", "Received", "MSH|^~\\&|LAB|A|||20240102103000||ORU^R01|M1|P|2.3", "PID|1||INT456||Doe^John");
            Log(db, "LabA", "Received", "MSH|^~\\&|LAB|A|||20240102104000||ORU^R01|M2|P|2.3");
            Log(db, "HostA", "Sent", "MSH|^~\\&|LAB|A|||20240102103000||ORU^R01|M1|P|2.3", "PID|1||INT456||Doe^John");

            // Setting SelectedIndex on lb_Routes raises its selection change, which loads both
            // grids. No form is needed for that.
            var view = new xLate_ViewLog(db);
            ((ListBox)view.Controls.Find("lb_Routes", true).Single()).SelectedIndex = 1;

            // Source rows follow the order the messages were written. M2 has no PID, so its PID
            // cell is the empty string.
            Assert.Equal(new[] { "PID|1||INT456||Doe^John", "" }, Rows(view, "fg_Source", "PID"));
            Assert.Equal(new[] { "PID|1||INT456||Doe^John" }, Rows(view, "fg_Destination", "PID"));
            // The Status column shows the storage's Status as Log set it.
            Assert.Equal(new[] { "Sent" }, Rows(view, "fg_Destination", "Status"));
        }

        [Fact]
        public void ARouteToAMissingModuleSaysSo()
        {
            // The route names HostA, but no module row exists for it.
            ConfigDb db = TestDb.Open(
                "insert into info values ('engine_name', 'lab1', '')",
                "insert into module values (1, 1, 'translator', 'LabPakResultsIn', 'LabA', 'system', 'x.dll', null, null, 'a1a1a1a1-0000-4000-8000-000000000001', 'Lab A')",
                "insert into route values (1, 'LabA', 'HostA', 'Lab A to Host A')");

            var view = new xLate_ViewLog(db);
            // The view is placed on a shown form because a label's Visible reads true only while
            // it and its parents are shown.
            using (var form = new Form())
            {
                form.Controls.Add(view);
                form.Show();
                ((ListBox)view.Controls.Find("lb_Routes", true).Single()).SelectedIndex = 1;
                var feedback = (Label)view.Controls.Find("lbl_Feedback", true).Single();
                Assert.True(feedback.Visible);
                // The message names the missing destination module.
                Assert.Equal("Module for HostA Not Found", feedback.Text);
            }
        }
    }
}
