// Tests of the audit viewer (085): the audit files AuditLog writes, read as the viewer reads them
// (the names it lists them by, the grid's fields, a row's text by storage type), and its search
// rule. The form needs a display, so they run through the classes it calls.
using System;
using System.IO;
using System.Linq;
using prineTia.Framework;
using prineTia.Tests;
using Xunit;

namespace ViewLogs.Tests
{
    public class ViewLogsTests
    {
        const string Hl7 = "MSH|^~\\&|LAB|FAC|HOST|HFAC|20240102103000||ORU^R01|MSG1|P|2.3\rPID|1|EXT1|INT456||Doe^John||19800101000000|M\rOBR|1|PL1||CBC^Blood count^L\r";
        const string Astm = "H|\\^&|||LAB1\rP|1||LAB7||Brown^Ray\rO|1|SID1||^^^GLU\rL|1|N\r";

        /// <summary>
        /// A folder with prineTia.db and the audit files of module Lab1, read back as the viewer reads
        /// the one whose name holds pattern_.
        /// </summary>
        static AuditQueEntry[] Read(string pattern_)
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

            string file = Assert.Single(Directory.GetFiles(db.DatabaseDir, "*.db"), (f) => f.ToLower().Contains(pattern_));
            var list = new DiskBackedSyncList<AuditQueEntry>(null, file);
            list.ReadFromDisk();
            return list.Find((q) => q.ContainerXwmType != null).ToArray();
        }

        static string Text(PacketBuffer pb_) => pb_.GetRangeCopyAsString(0, pb_.Length);

        [Fact]
        public void AuditFilesAreListedAndReadWithTheirFieldsAndText()
        {
            var rows = Read("-audit.db");
            Assert.Equal(new[] { "INT456 PL1 Doe^John", "LAB7 SID1 Brown^Ray" }, rows.Select((r) => $"{r.MedicalRecordNo} {r.SampleId} {r.PatientName}"));
            Assert.Equal(AuditQueEntry.TypeStorage.storageMessage, rows[0].StorageType);
            Assert.Equal(Hl7, Text(rows[0].StorageHL7.Serialize(new PacketBuffer())));
            Assert.Equal(AuditQueEntry.TypeStorage.storageAstm, rows[1].StorageType);
            Assert.Equal(Astm, Text(rows[1].StorageAstm.Serialize(new PacketBuffer())));

            var error = Assert.Single(Read("-auditerrors"));
            Assert.Equal(AuditQueEntry.TypeStorage.storageText, error.StorageType);
            Assert.Equal("Order SID9 names no patient", error.MessageText);
            Assert.Equal("results.csv read", Assert.Single(Read("-auditfile")).MessageText);
        }

        [Theory]
        [InlineData("name", "doe", "INT456")]
        [InlineData("name", "nobody", "")]
        [InlineData("mrn", "lab", "LAB7")]
        [InlineData("sampleid", "pl1", "INT456")]
        public void SearchKeepsTheRowsWhoseFieldHoldsTheTextInAnyCase(string by_, string text_, string shown_)
        {
            // The rule of the Search button: a row stays visible when the chosen field contains the text, ignoring case.
            Func<AuditQueEntry, string> field = by_ == "name" ? (e) => e.PatientName : by_ == "mrn" ? (e) => e.MedicalRecordNo : (Func<AuditQueEntry, string>)((e) => e.SampleId);
            var shown = Read("-audit.db").Where((e) => field(e).ToUpper().Contains(text_.ToUpper()));
            Assert.Equal(shown_, string.Join(",", shown.Select((e) => e.MedicalRecordNo)));
        }
    }
}
