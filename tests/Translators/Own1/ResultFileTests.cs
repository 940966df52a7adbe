using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Translators.Own1
{
    // 016 ShimadzuCSV and 050 API3000 over the ServerFileIO connector, and the connector itself.
    public class ResultFileTests
    {
        [Fact]
        public void AShimadzuExportGivesOneResultMessagePerSample()
        {
            using (var run = new OwnRun("ShimadzuCSV", "txt"))
            {
                // The leading tab leaves an unnamed first column for the row number, and this
                // header line repeats under each analyte's Name line.
                const string header = "\tData Filename\tSample Type\tSample ID\tConc.\tDate Acquired\r\n";
                // Two analyte sections. The asserts expect messages only for S100, QC1 and S101,
                // so the short row 4 and the Standard row give none, and S100 collects results
                // from both sections.
                run.Drop("run1.txt", "Name\tCarbamazepine\r\n" + header +
                    "1\tS100.lcd\tUnknown\tS100\t5.21\t01/15/2024 10:30:00\r\n2\tQC1.lcd\tControl\tQC1\t8.00\t01/15/2024 10:40:00\r\n" +
                    "3\tSTD1.lcd\tStandard(Calc.Point)\tSTD1\t10.0\t01/15/2024 10:50:00\r\n4\tS102.lcd\tUnknown\r\n" +
                    "Name\tPhenytoin\r\n" + header +
                    "1\tS100.lcd\tUnknown\tS100\t-----\t01/15/2024 10:30:00\r\n2\tS101.lcd\tUnknown\tS101\tN.I.(High)\t01/15/2024 11:00:00\r\n");
                // Results also waits 1.5 s after the third message, so this count shows that no
                // fourth one followed.
                var r = run.Results(3);
                Assert.Equal(3, r.Count);
                Assert.Contains("\rO|1|S100||^Carbamazepine^^Carbamazepine\rR|1|^Carbamazepine^^Carbamazepine|5.21|||||F||||20240115103000\r", r[0]);
                // A '-----' concentration reaches the result as 0, and further down 'N.I.(High)'
                // reaches it as 99999.
                Assert.Contains("\rR|1|^Phenytoin^^Phenytoin|0|", r[0]);
                Assert.Contains("\rR|1|^Carbamazepine^^Carbamazepine|8.00|", r[1]);
                Assert.Contains("\rO|1|S101||^Phenytoin^^Phenytoin\rR|1|^Phenytoin^^Phenytoin|99999|", r[2]);
                // The picked-up export has been removed from the watched folder.
                Assert.Empty(Directory.GetFiles(run.Dir));
            }
        }

        [Fact]
        public void AnApi3000ExportGivesOneResultMessagePerSample()
        {
            using (var run = new OwnRun("API3000", "csv"))
            {
                // Rows with the same Sample ID form one message. The last row has no analyte or
                // value and gives no message, hence two.
                run.Drop("run1.csv", "Sample ID,Acquisition Date,Analyte Name,Concentration,Result,Lower Limit,Upper Limit,Units\r\n" +
                    "P200,01/15/2024 09:00:00,Testosterone,4.52,Normal,2.5,9.0,ng/mL\r\nP200,01/15/2024 09:00:00,Estradiol,31.0,Normal,10,40,pg/mL\r\n" +
                    "P201,01/15/2024 09:05:00,Testosterone,1.10,Low,2.5,9.0,ng/mL\r\nP202,01/15/2024 09:10:00\r\n");
                var r = run.Results(2);
                Assert.Equal(2, r.Count);
                Assert.Contains("\rR|1|^Testosterone^^Testosterone|4.52|ng/mL||||F||||20240115090000\r", r[0]);
                // Each analyte of a sample gets its own O record, numbered within the message.
                Assert.Contains("\rO|2|P200||^Estradiol^^Estradiol|", r[0]);
                Assert.Contains("\rP|1||P201\r", r[1]);
            }
        }

        [Fact]
        public void ServerFileIOHandsOnMatchingFilesFramedAndWritesWhatItIsGiven()
        {
            string inDir = TestDb.NewDir(), outDir = TestDb.NewDir(), tmp = TestDb.NewDir();
            File.WriteAllText(Path.Combine(inDir, "other.dat"), "not for this device");
            // A reads .hl7 files from inDir every second. B has no input folder, only output
            // settings. The route row sends what A reads to B.
            var engine = Start(new StringBuilder(),
                Module("A", "Passthrough", "Passthrough", "ServerFileIO", "file_unc", inDir, "file_name", "*", "file_ext", "hl7", "polling_period", "1"),
                Module("B", "Passthrough", "Passthrough", "ServerFileIO", "polling_period", "-1", "fileout_unc", outDir, "fileout_name", "*", "fileout_ext", "*"),
                "insert into route values (1, 'A', 'B', '')");
            try
            {
                // The file is written elsewhere and then moved in, so the poller never finds it
                // half written.
                File.WriteAllText(Path.Combine(tmp, "m1.hl7"), "MSH|^~\\&|LAB\r");
                File.Move(Path.Combine(tmp, "m1.hl7"), Path.Combine(inDir, "m1.hl7"));
                // The wait is for a file with content, not just any file, so an empty file that is
                // still being written does not count.
                Assert.True(WaitFor(() => Directory.GetFiles(outDir).Any((f) => new FileInfo(f).Length > 0)));
                string written = Directory.GetFiles(outDir).Single();
                Assert.EndsWith(".txt", written);
                // The text arrives in the HL7 minimal lower-layer frame: a vertical tab before it,
                // FS and CR after it. The .txt extension appears even though fileout_ext is '*'.
                Assert.Equal("\vMSH|^~\\&|LAB\r\x1c\r", File.ReadAllText(written));
                // The consumed m1.hl7 is gone, while other.dat, which lacks the hl7 extension,
                // stays untouched.
                Assert.Equal(new[] { Path.Combine(inDir, "other.dat") }, Directory.GetFiles(inDir));
            }
            finally
            {
                engine.Stop();
            }
        }
    }
}
