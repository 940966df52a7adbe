/*
 * Six tests feed a translator raw instrument bytes through OwnRun, which runs the engine with that
 * translator and exposes its port, its module and what the server received. Where the translator
 * answers a bad report, the bad one goes first and its answer (NAK, or an ACK) is asserted. Where
 * it answers with nothing, the bad report is sent first and followed by a 500 ms pause, so that
 * Results(1).Single() shows only the good one got through. The last test sets the default thread
 * culture and restores it in finally.
 */
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using prineTia.Framework;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Translators.Own1
{
    // 024 CD1800, 032 MiniCap, 034 SelectUrine, 035 McUrine120, 036 Abacus, 038 Emerald: the instrument's bytes on the
    // translator's socket; a report with a mistake the code checks for comes first where the code answers it with nothing.
    public class InstrumentTests
    {
        [Fact]
        public void ACd1800FrameIsAckedAndScaledByItsUnitSet_AWrongChecksumIsNaked()
        {
            // Entries left unset are null, which string.Join writes as empty, so unused fields
            // become adjacent commas; f[73] selects the unit set.
            var f = new string[74];
            f[1] = "CD1800"; f[5] = "OP1"; f[6] = "01/15/2024"; f[7] = "10:30"; f[8] = "S555"; f[9] = "\"DOE, JOHN\"";
            f[16] = "072"; f[22] = "452"; f[23] = "138"; f[24] = "412"; f[29] = "250"; f[73] = "1";
            // The trailing comma after field 73 is part of the text the checksum covers.
            string text = string.Join(",", f) + ",";
            using (var run = new OwnRun("CD1800"))
            using (TcpClient c = Connect(run.Port))
            {
                foreach (int error in new[] { 1, 0 })
                {
                    // The checksum is the low byte of the sum of the text's characters, excluding
                    // STX, written as two upper-case hex digits; adding error 1 makes it wrong, so
                    // the first pass expects NAK (\x15) and the second ACK.
                    Send(c, "\x02" + text + ((text.Sum((ch) => ch) + error) & 0xFF).ToString("X2") + "\x03");
                    Assert.Equal(error == 0 ? "\x06" : "\x15", OwnRun.Answer(c));
                }
                string r = run.Results(1).Single();
                Assert.Contains("\rO|1|S555||^^^CBC|", r);
                // Under unit set 1 the raw 072 becomes 7.2, just as 452, 138 and 412 become 4.52,
                // 13.8 and 41.2, while 250 stays 250; the operator and the joined date and time go
                // into the R record.
                Assert.Contains("\rR|1|^^^WBC|7.2|k/uL||N||F||OP1|20240115103000|", r);
                Assert.Contains("\rR|5|^^^RBC|4.52|", r);
                Assert.Contains("\rR|6|^^^HGB|13.8|g/dL|", r);
                Assert.Contains("\rR|7|^^^HCT|41.2|%|", r);
                Assert.Contains("\rR|12|^^^PLT|250|K/uL|", r);
            }
        }

        [Fact]
        public void AMiniCapQueryGetsTheStoredOrderOrNone_AResultRecordIsPostedAndAcked()
        {
            // The record is a fixed 800 characters, 799 spaces then ETX; Put removes as many
            // characters as it inserts, so the length stays 800 and each position is an absolute
            // offset.
            var rec = new StringBuilder(new string(' ', 799) + "\x03");
            void Put(int pos_, string s_) => rec.Remove(pos_, s_.Length).Insert(pos_, s_);
            Put(0, "\x02P0000S777"); Put(91, "72.0"); Put(96, "g/L"); Put(265, "01"); Put(267, "Albumin"); Put(367, "55.10"); Put(417, "39.67");
            Put(548, "1.230"); Put(553, "0.870");
            using (var run = new OwnRun("MiniCap"))
            using (TcpClient c = Connect(run.Port))
            {
                run.Server.SendOrder(run.ModuleUid, "H|\\^&|||Host\rP|1||PID1||DOE^JANE||19700520|F\rO|1|S777||^^^P|R||20240115083000\rL|1|N\r");
                string answer = null;
                // The order reaches the translator asynchronously, so the query is resent until
                // the answer differs from STX ACK ETX STX EOT ETX, the reply that no order is
                // stored.
                Assert.True(WaitFor(() => { Send(c, "\x02PS777           \x03"); answer = OwnRun.Answer(c); return answer != "\x02\x06\x03\x02\x04\x03"; }));
                // The name is rewritten last,first and padded to a fixed width, and the birth date
                // is rewritten with the day first.
                Assert.StartsWith("\x02\x06\x03\x02P0000S777           DOE,JANE                      20051970F053", answer);
                Assert.EndsWith("15012024000.0" + new string(' ', 150) + "\x04", answer);
                // The host's STX ACK ETX confirms the order, after which a Complete status report
                // is expected.
                Send(c, "\x02\x06\x03");
                Assert.Equal(kvStatusCode.Complete, run.Wait<xwmStatusReport>(1)[0].StatusCode);
                Send(c, "\x02PS777           \x03");
                // Once confirmed, the order is no longer given: the same query gets the no-order
                // reply.
                Assert.Equal("\x02\x06\x03\x02\x04\x03", OwnRun.Answer(c));
                Send(c, rec.ToString());
                Assert.Equal("\x02\x06\x03", OwnRun.Answer(c));
                string r = run.Results(1).Single();
                Assert.Contains("\rR|1|^^^P|72.0|g/L|", r);
                // The value at offset 417 comes out as a separate O record numbered 3 for
                // Albumin-Conc, while offset 548 gives Ratio1.
                Assert.Contains("\rO|3|S777||^^^Albumin-Conc|", r);
                Assert.Contains("\rR|2|^^^Albumin-Conc|39.67|g/L|", r);
                Assert.Contains("\rR|1|^^^Ratio1|1.230|", r);
            }
        }

        [Fact]
        public void AMiniCapQueryForTheSecondSampleOfAnOrderGetsThatSample()
        {
            using (var run = new OwnRun("MiniCap"))
            using (TcpClient c = Connect(run.Port))
            {
                run.Server.SendOrder(run.ModuleUid, "H|\\^&|||Host\rP|1||PID1||DOE^JANE||19700520|F\rO|1|S777||^^^P|R||20240115083000\r" +
                    "P|2||PID2||ROE^ANN||19800101\rO|1|S778||^^^P|R||20240115083000\rL|1|N\r");
                string answer = null;
                Assert.True(WaitFor(() => { Send(c, "\x02PS778           \x03"); answer = OwnRun.Answer(c); return answer != "\x02\x06\x03\x02\x04\x03"; }));
                // The second patient's record has no sex field, and the reply writes U in its
                // place.
                Assert.StartsWith("\x02\x06\x03\x02P0000S778           ROE,ANN                       01011980U044", answer);
            }
        }

        [Fact]
        public void ASelectUrineReportGivesTheUrinalysis_OneWithALineTooShortIsDropped()
        {
            // Lines starting with * are expected flagged A and the rest N; the ID keeps only the
            // part after its dash.
            string[] lines = { "Date : 01/15/2024", "Time : 10:30", "ID : 0007-URN123", "Ward : ICU", "Name : DOE JOHN",
                " LEU      neg", " NIT      neg", " URO     0.2", "*PRO      30 mg/dL", " pH       6.0", " BLD      neg", " SG     1.015",
                " KET      neg", " BIL      neg", "*GLU      100 mg/dL", " ASC neg", " CRE 100" };
            string report = string.Join("\r\n", lines) + "\r\n";
            using (var run = new OwnRun("SelectUrine"))
            using (TcpClient c = Connect(run.Port))
            {
                // This first report has no header line and a LEU line cut to its name; it yields
                // no result.
                Send(c, report.Replace(" LEU      neg", " LEU"));
                Thread.Sleep(500);
                Send(c, "SELECT URINE\r\n" + report);
                string r = run.Results(1).Single();
                // The date and time lines are joined into one timestamp on the O record, and a
                // unit written after the value stays in the value text.
                Assert.Contains("\rP|1|URN123|URN123\rO|1|URN123||^^^UA|R||||||N||||URN|||||||20240115103000|||F\r", r);
                Assert.Contains("\rR|1|^^^LEU|neg|||N||F|", r);
                Assert.Contains("\rR|4|^^^PRO|30 mg/dL|||A||F|", r);
                Assert.Contains("\rR|12|^^^CRE|100|||N||F|", r);
            }
        }

        [Fact]
        public void AMcUrine120ReportFlagsOnlyTheMarkedLines_OneWithoutSequenceNumberIsDropped()
        {
            // The sample and patient ID come from the No. sequence line, not the ID line.
            string report = "\x02McUrine 120\r\nNo. 0012\r\nID: U-4455\r\nDate: 2024/01/15 10:30\r\n" +
                " LEU       -        neg Leu/uL\r\n*PRO       +         30 mg/dL\r\n pH         6.0  \r\n\x03";
            using (var run = new OwnRun("McUrine120"))
            using (TcpClient c = Connect(run.Port))
            {
                Send(c, report.Replace("No. 0012\r\n", ""));
                Thread.Sleep(500);
                Send(c, report);
                string r = run.Results(1).Single();
                Assert.Contains("\rP|1|0012|0012\rO|1|0012||^^^UA|", r);
                // Each line with a sign gives two results, the value and a Q-prefixed qualitative
                // one with the same flag; the pH line gives one.
                Assert.Contains("\rR|1|^^^LEU|neg|||N||F|||20240115103000\rR|2|^^^QLEU|-|||N|", r);
                Assert.Contains("\rR|3|^^^PRO|30|||A||F|||20240115103000\rR|4|^^^QPRO|+|||A|", r);
                Assert.Contains("\rR|5|^^^pH|6.0|||N|", r);
            }
        }

        [Fact]
        public void AnAbacusFrameGivesFlaggedResults_OneWithoutItsSerialNumberLineOrWithAWrongChecksumIsDropped()
        {
            string text = "Serial No.:\t1234\r\nMode:\tNormal\r\nSample ID:\tS900\r\nPatient ID:\tP900\r\nBirth(ymd):\t1980/03/04\r\n" +
                "Sex:\tMale\r\nTest date(ymd):\t2024/01/15\r\nTest time(hm):\t10:30\r\nParam\tFlag\tValue\tUnit\tRange\r\n" +
                "WBC\t+\t12.1\t10^9/l\t(4.0-10.0)\r\nRBC\t \t4.50\t10^12/l\t(4.00-5.50)\r\nHGB\t-\t10.1\tg/dl\t(12.0-16.0)\r\n";
            // Unlike the earlier frame checksum, this one counts the leading SOH, then is written
            // after ETX, before EOT.
            string Frame(string text_, int error_ = 0) => "\x01" + text_ + "\x03" + ((("\x01" + text_).Sum((ch) => ch) + error_) & 0xFF).ToString("X2") + "\x04";
            using (var run = new OwnRun("Abacus"))
            using (TcpClient c = Connect(run.Port))
            {
                Send(c, Frame(text.Replace("Serial No.:", "Serial:")));
                Thread.Sleep(500);
                Send(c, Frame(text, 1));
                Thread.Sleep(500);
                Send(c, Frame(text));
                string r = run.Results(1).Single();
                Assert.Contains("\rP|1|P900|||||19800304000000|M|", r);
                Assert.Contains("\rO|1|S900||^^^CBC|R||||||N||||BLD|||||||20240115103000|||F\r", r);
                // A + flag maps to H and - to L, a blank flag to none; the bracketed range becomes
                // low to high, and 4.50 is written 4.5.
                Assert.Contains("\rR|1|^^^WBC|12.1|10^9/l|4.0 to 10.0|H||F|", r);
                Assert.Contains("\rR|2|^^^RBC|4.5|10^12/l|4.00 to 5.50|||F|", r);
                Assert.Contains("\rR|3|^^^HGB|10.1|g/dl|12.0 to 16.0|L||F|", r);
            }
        }

        [Fact]
        public void AnEmeraldResultIsAckedAndItsFlagsMapped_OneWithABadRunDateIsAckedAndDropped()
        {
            // Under a culture that writes the day before the month and a decimal comma.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var run = new OwnRun("Emerald"))
                using (TcpClient c = Connect(run.Port))
                {
                    Send(c, "CONNECT;1;EM-22\r");
                    Assert.Equal("ACK_CONNECT;EM-22\r", OwnRun.Answer(c));
                    // The ISO date gives the result kept; the month-first date is still answered
                    // ACK_RESULT;OK but yields no result under this culture.
                    foreach (string date in new[] { "2024-01-15", "01/15/2024" })
                    {
                        Send(c, "RESULT_READY\r");
                        Assert.Equal("ACK_RESULT_READY\r", OwnRun.Answer(c));
                        Send(c, "RESULT;1\rDATE;" + date + "\rTIME;10:30:00\rMODE;NORMAL\rUNIT;1\rSEQ;12\rSID;S321\rPID;P321\r" +
                            "WBC;7.1;10^9/l;h\rPLT;95;10^9/l;L\rGRA;4.5;10^9/l;D\rEND_RESULT\r");
                        Assert.Equal("ACK_RESULT;OK\r", OwnRun.Answer(c));
                    }
                    string r = run.Results(1).Single();
                    Assert.Contains("\rP|1||P321\rO|1|S321||^^^CBC|R||||||N||||BLD|||||||20240115103000|||F\r", r);
                    Assert.Contains("\rR|1|^^^WBC|7.1|||H||F|", r);
                    // The flag h maps to H, L to LL and D to >, and only three R records exist,
                    // from the one kept result.
                    Assert.Contains("\rR|2|^^^PLT|95|||LL||F|", r);
                    Assert.Contains("\rR|3|^^^GRA|4.5|||>||F|", r);
                    Assert.Equal(3, r.Split('\r').Count(line => line.StartsWith("R|")));

                    Send(c, "CONNECT;1;EM-23\rRESULT_READY\r");
                    // Two commands in one write are both answered, and the two replies are read
                    // together.
                    Assert.Equal("ACK_CONNECT;EM-23\rACK_RESULT_READY\r", OwnRun.Answer(c));
                }
            }
            finally
            {
                // Resetting to null restores the default so later tests don't inherit de-DE.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }
    }
}
