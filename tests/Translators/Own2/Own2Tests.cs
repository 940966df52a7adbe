using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using prineTia.Framework;
using prineTia.QuaritoMapping;
using SQLite;
using Xunit;
using static prineTia.Tests.EngineRun;
using static prineTia.Tests.Translators.Own2.Own2Run;

namespace prineTia.Tests.Translators.Own2
{
    public class Own2Tests
    {
        /// <summary>
        /// One patient and one order, S123, whose test field holds GLU and ALT joined by the repeat
        /// delimiter; several tests check that the two tests are handled separately.
        /// </summary>
        const string Order = "H|\\^&|||host\rP|1|PID77|||DOE^JOHN||19700101|M\rO|1|S123||^^^GLU\\^^^ALT|R||||||A||||SRM\rL|1|N\r";

        /// <summary>
        /// Only the low byte counts, as two uppercase hex digits. For example, a sum of 0x1A3 gives
        /// "A3".
        /// </summary>
        static string Hex(int sum_) => (sum_ & 0xFF).ToString("X2");

        [Fact]
        public void StatusPlusStripsBecomeUrineOrdersWithResultsNumberedFromOne()
        {
            using (var run = new Own2Run("StatusPlus"))
            using (TcpClient c = Connect(run.Port))
            {
                // The specimen in the order becomes "1", the record's first field, not P42. Colour
                // and clarity take results 1 and 2, so PRO is result 4 and gets the abnormal flag
                // A.
                Send(c, "1,01/02/24,10:00,SN1,P42,JOHN DOE,,,OP1,STRIP,Yellow,Clear,GLU,Negative,,PRO,30 mg/dL,*\r");
                // The test waits for the first message before sending the second record, so the
                // second message's results are numbered from 1 again.
                string ua = run.Results();
                Send(c, "2,01/02/24,10:05,SN1,P43,MARY ROE,,,OP1,CLINITEST HCG,hCG,Positive,*\r");
                Assert.Contains("\rO|1|1||^^^UA|R||||||N||||URN|", ua);
                Assert.Contains("\rR|4|^^^PRO|30 mg/dL|||A|", ua);
                Assert.Contains("\rR|1|^^^hCG|Positive|||A|", run.Results(2));
            }
        }

        [Fact]
        public void AStatusPlusRecordThatArrivesWithTheStartOfTheNextKeepsTheNext()
        {
            using (var run = new Own2Run("StatusPlus"))
            using (TcpClient c = Connect(run.Port))
            {
                // The first record arrives together with the start of the second. The tail must be
                // kept and joined with the rest, which arrives in a later write.
                Send(c, "1,01/02/24,10:00,SN1,P42,JOHN DOE,,,OP1,STRIP,Yellow,Clear,GLU,Negative,*\r2,01/02/24,10:05,SN1,");
                run.Results();
                Send(c, "P43,MARY ROE,,,OP1,CLINITEST HCG,hCG,Positive,*\r");
                Assert.Contains("\rR|1|^^^hCG|Positive|||A|", run.Results(2));
            }
        }

        [Fact]
        public void AUrisysPrintoutBecomesOneUrineOrder()
        {
            using (var run = new Own2Run("Urisys1100"))
            using (TcpClient c = Connect(run.Port))
            {
                // The line before the header must be skipped. Four blank lines separate the date
                // line from the ten result lines.
                string report = "noise\r\nURI :  URISYS 1100\r\nNo. 0012\r\nSample ID: 000000012345 \r\n05/02/2024     10:30:15  \r\n\r\n\r\n\r\n\r\n";
                // Each line has a flag column, a code padded to 4 and a value padded to 5. For
                // example, LEU gives "* LEU   25   " and becomes result 3 flagged A, while ERY,
                // tenth in the list, is "neg" and flagged N.
                foreach (string code in new[] { "SG", "PH", "LEU", "NIT", "PRO", "GLU", "KET", "UBG", "BIL", "ERY" })
                    report += string.Format("{0} {1,-4}  {2,-5}\r\n", code == "LEU" ? "*" : " ", code, code == "LEU" ? "25" : "neg");
                Send(c, report);
                string astm = run.Results();
                Assert.Contains("\rO|1|000000012345||^^^UA|R||||||N||||URN|", astm);
                Assert.Contains("\rR|3|^^^LEU|25|||A|", astm);
                Assert.Contains("\rR|10|^^^ERY|neg|||N|", astm);
            }
        }

        [Fact]
        public void TwoUrisysPrintoutsInOneWriteBecomeTwoOrders()
        {
            using (var run = new Own2Run("Urisys1100"))
            using (TcpClient c = Connect(run.Port))
            {
                // Two printouts go in a single string, and each header must start an order of its
                // own. The result lines use a different spacing than in the test above.
                string reports = "";
                foreach (string id in new[] { "000000000001", "000000000002" })
                {
                    reports += "URI :  URISYS 1100\r\nNo. 0012\r\nSample ID: " + id + " \r\n05/02/2024     10:30:15  \r\n\r\n\r\n\r\n\r\n";
                    for (int i = 0; i < 10; i++)
                        reports += "  GLU   neg  \r\n";
                }
                Send(c, reports);
                Assert.Contains("\rO|1|000000000001||^^^UA|", run.Results(1));
                Assert.Contains("\rO|1|000000000002||^^^UA|", run.Results(2));
            }
        }

        [Fact]
        public void AMedonicMessageInOneWriteIsAcknowledgedAndMappedByTheDefaultMaps()
        {
            // The param row names "ID" as the smpinfo field that holds the specimen ID.
            using (var run = new Own2Run("Medonic", "insert into param values ('Medonic', 'specimenid', 'ID', '')"))
            using (TcpClient c = Connect(run.Port))
            {
                new xDeviceBase().InvokeInitialization("Medonic", "Medonic");
                // A whole message sits between the Begin/End Chksum lines, with message number 7,
                // and is sent in one write.
                Send(c, "<!--:Begin:Chksum:1:-->\n<!--:Begin:Msg:7:1:-->\n<sample><smpinfo><p><n>ID</n><v>S1001</v></p><p><n>SORC</n><v>0</v></p></smpinfo>"
                    + "<smpresults><p><n>HGB</n><v>11.2</v><l>12.0</l><h>16.0</h><r>L</r></p><p><n>WBC</n><v>6.1</v></p></smpresults></sample>\n<!--:End:Chksum:1:0:0:-->\n");
                // The acknowledgement repeats message number 7 inside its own Begin/End Chksum
                // lines.
                Assert.Equal("<!--:Begin:Chksum:1:-->\n<!--:Ack:Msg:7:0:-->\n<!--:End:Chksum:1:34:78:-->\n", Receive(c));
                string astm = run.Results();
                Assert.Contains("\rO|1|S1001||^Complete Blood Count w/ AUto Dif^^CBC|", astm);
                // HGB's l and h limits become the range "12.0 to 16.0" and its r value becomes the
                // flag L. WBC has no limits, so its range is empty and its flag is N; names and
                // units come from the maps.
                Assert.Contains("\rR|1|^Haemaglobin Concentration^^Hgb|11.2|g/dL|12.0 to 16.0|L|", astm);
                Assert.Contains("\rR|2|^White Blood Cell Concentration^^WBC|6.1|10^9/l||N||F|", astm);
            }
        }

        /// <summary>
        /// The checksum is the low byte of the character sum from RS through GS; STX is excluded.
        /// An error_ of 1 raises that sum by one, so the sent checksum no longer matches.
        /// </summary>
        static string VidasBlock(string fields_, int error_ = 0)
        {
            string body = "\x1e" + fields_ + "\r\n\x1d";
            return "\x02" + body + Hex(body.Sum(ch => ch) + error_);
        }

        [Fact]
        public void AVidasBlockWithABadChecksumIsNakedAndAckedWhenSentAgain()
        {
            // Because the param sets validate_checksum, a block with a wrong checksum is answered
            // with NAK rather than taken.
            using (var run = new Own2Run("Vidas30", "insert into param values ('Vidas30', 'validate_checksum', 'Yes', '')"))
            using (TcpClient c = Connect(run.Port))
            {
                // ENQ opens the exchange and the translator answers ACK. Results are only expected
                // after the closing EOT further down.
                Send(c, "\x05");
                Assert.Equal("\x06", Receive(c));
                string fields = "mtrsl|pi12|ciS1|rtHBS|qn0.35 IU/mL|ncvalid|";
                Send(c, VidasBlock(fields, 1));
                Assert.Equal("\x15", Receive(c));
                Send(c, VidasBlock(fields));
                Assert.Equal("\x06", Receive(c));
                Send(c, "\x04");
                string astm = run.Results();
                Assert.Contains("\rO|1|S1||^^^HBS|", astm);
                Assert.Contains("\rR|1|^^^HBS|0.35|IU/mL|", astm);
                // The "qn0.35 IU/mL" field is split into the value 0.35 and the units, and the
                // test name is not given a suffix.
                Assert.DoesNotContain("HBS-q", astm);
            }
        }

        [Fact]
        public void AVidasOrderGoesOutInBlocksWhoseChecksumEndsAtGs()
        {
            // With GS in crlf_term_list, a CR LF follows the block's GS, and the checksum line
            // then ends with its own CR LF.
            using (var run = new Own2Run("Vidas30", "insert into param values ('Vidas30', 'crlf_term_list', 'GS', '')"))
            using (TcpClient c = Connect(run.Port))
            {
                run.Server.SendOrder(run.Uid, Order);
                // The translator starts with ENQ and sends its block only after the ACK.
                Assert.Equal("\x05", ReadUntil(c, '\x05'));
                Send(c, "\x06");
                string block = ReadUntil(c, '\x1d');
                // The block carries only the first test, GLU, with the patient ID, empty si and
                // the specimen; ALT is left for a later block.
                Assert.Equal("\x02\x1emtmpr|piPID77|si|ciS123|rtGLU|\r\n\x1d", block);
                Assert.Equal("\r\n", ReadUntil(c, '\n'));
                // The checksum covers everything after STX through GS, as VidasBlock computes it.
                Assert.Equal(Hex(block.Substring(1).Sum(ch => ch)) + "\r\n", ReadUntil(c, '\n'));

                // Sent again after two NAKs; the third gives GLU's entry up, on disk too (ALT's waits).
                for (int i = 0; i < 2; i++)
                {
                    Send(c, "\x15");
                    Assert.Equal(block, ReadUntil(c, '\x1d'));
                    ReadUntil(c, '\n');
                    ReadUntil(c, '\n');
                }
                Send(c, "\x15");
                Assert.Equal(kvStatusCode.ERROR, run.Wait<xwmStatusReport>().StatusCode);
                // The translator's queue is read straight from its SQLite file in the database
                // folder.
                using (var db = new SQLiteConnection(Path.Combine(ConfigDb.Instance.DatabaseDir, "Vidas30-queue.db")))
                    Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from queue"));
            }
        }

        /// <summary>
        /// BCC starts at 3, the value of ETX, and XORs in every text character, so STX is the only
        /// byte left out. The BCC follows ETX as one raw character.
        /// </summary>
        static string AuFrame(string text_)
        {
            int bcc = 3;
            foreach (char ch in text_)
                bcc ^= ch;
            return "\x02" + text_ + "\x03" + (char)bcc;
        }

        [Fact]
        public void AnAU400QueryGetsTheStandInsOrderAndItsResultsReachTheStandIn()
        {
            using (var run = new Own2Run("AU400", "insert into param values ('AU400', 'download_type', 'QueryBased', '')"))
            using (TcpClient c = Connect(run.Port))
            {
                run.Server.SendOrder(run.Uid, Order);
                // AuQuery repeats the query because the order may not have reached the translator
                // yet.
                string reply = AuQuery(c, "S123");
                // The patient ID and name are padded to 20 each, the name's ^ becomes a comma, and
                // 19700101 is written as 01/01/1970.
                Assert.Contains("\x02S 000101 0042S123    EM     " + "PID77".PadRight(20) + "DOE,JOHN".PadRight(20) + "01/01/1970", reply);
                Assert.EndsWith("GLUALT\x03", reply);
                Assert.Equal(kvStatusCode.Complete, run.Wait<xwmStatusReport>().StatusCode);
                Thread.Sleep(300);
                // The sample ID is padded to 26, followed by 131 spaces and then 14-character test
                // fields. In "ALT       88H ", the H after the value becomes the flag.
                Send(c, AuFrame("D 000101 0042" + "S123".PadRight(26) + new string(' ', 131) + "GLU      5.2  ALT       88H "));
                Assert.Equal("\x06", Receive(c));
                string astm = run.Results();
                Assert.Contains("\rO|2|S123||^^^ALT|||||||||||SRM|", astm);
                Assert.Contains("\rR|1|^^^ALT|88|||H|", astm);
            }
        }

        [Fact]
        public void AnAU400QueryForTheSecondOrderOfAMessageGetsThatOrder()
        {
            using (var run = new Own2Run("AU400", "insert into param values ('AU400', 'download_type', 'QueryBased', '')"))
            using (TcpClient c = Connect(run.Port))
            {
                // A second patient, PID78, with order S456 for TP is added before the L record;
                // the query must find an order that is not the first in the message.
                run.Server.SendOrder(run.Uid, Order.Replace("L|1|N\r", "P|2|PID78|||ROE^MARY||19800202|F\rO|1|S456||^^^TP|R||||||A||||SRM\rL|1|N\r"));
                string reply = AuQuery(c, "S456");
                Assert.Contains("\x02S 000101 0042S456    EF     " + "PID78".PadRight(20) + "ROE,MARY".PadRight(20) + "02/02/1980", reply);
                Assert.EndsWith("TP\x03", reply);
            }
        }

        // Queries the AU400 for a sample until the order the stand-in sent has reached it; ACKs the answer.
        static string AuQuery(TcpClient c, string sid_)
        {
            // At most 20 tries, 250 ms apart, which is about 5 s, ending as soon as a reply frame
            // starting "S " arrives.
            string reply = "";
            for (int i = 0; i < 20 && !reply.Contains("\x02S "); i++)
            {
                Thread.Sleep(250);
                Send(c, AuFrame("R 000101 0042" + sid_));
                reply = ReadUntil(c, '\x03');
                // This reads the BCC byte that follows ETX, so it is not left for the next read.
                c.GetStream().ReadByte();
                Send(c, "\x06");
            }
            return reply;
        }

        /// <summary>
        /// The checksum is the low byte of 256 minus the body's sum, so body plus checksum add up
        /// to 0 mod 256. For a sum of 0x2A5, -421 &amp; 0xFF gives 0x5B. error_ spoils this.
        /// </summary>
        static string CxRecord(string fields_, int error_ = 0)
        {
            string body = "[" + fields_ + "]";
            return body + Hex(256 - body.Sum(ch => ch) + error_) + "\r\n";
        }

        [Fact]
        public void ACx5CupIsAnsweredAckAndEtxInTurnAndItsResultsReachTheStandIn()
        {
            using (var run = new Own2Run("CX5", "insert into param values ('CX5', 'download_type', 'QueryBased', '')"))
            using (TcpClient c = Connect(run.Port))
            {
                string header = "00,702,01,050224,103000,00001,0,01,05,ST, ,SE,S777       , , , ,DOE,JOHN,Q,PID77, ,050224,0900, ,054,Y,010170,M,, , , , ,001,GLU ";
                string result = "00,702,03,050224,104500,00001,001,01,05,S777       ,GLU ,1234,LOT1,12,1,      5.2, , , ,mg/dL, , , ,0, , , "
                    + string.Concat(Enumerable.Repeat(",  ", 16)) + ",1, , ";
                // SOH is answered with ACK. The bad header is answered with NAK, and the corrected
                // header, like the record after the result, with ETX. The result record itself is
                // answered with ACK, and EOT ends the transfer.
                Send(c, "\x01");
                Assert.Equal("\x06", Receive(c));
                Send(c, CxRecord(header, 1));
                Assert.Equal("\x15", Receive(c));
                Send(c, CxRecord(header));
                Assert.Equal("\x03", Receive(c));
                Send(c, CxRecord(result));
                Assert.Equal("\x06", Receive(c));
                Send(c, CxRecord("00,702,05,050224,104600,00001,S777       ,01,05"));
                Assert.Equal("\x03", Receive(c));
                Send(c, "\x04");
                string astm = run.Results();
                Assert.Contains("\rP|1|PID77|||DOE^JOHN^Q", astm);
                // The sample ID is trimmed of its padding. The result record's 050224 and 104500
                // become 20240205104500.
                Assert.Contains("\rO|1|S777|S777|^^^GLU|||||||||||SRM|||||||20240205104500|||O\rR|1|^^^GLU|5.2|", astm);
            }
        }

        [Fact]
        public void ACx5QueryGetsTheStandInsOrderAndTheCupStatusCompletesIt()
        {
            using (var run = new Own2Run("CX5", "insert into param values ('CX5', 'download_type', 'QueryBased', '')"))
            using (TcpClient c = Connect(run.Port))
            {
                // The order is sent first and given a second to be queued before the instrument
                // queries S123.
                run.Server.SendOrder(run.Uid, Order);
                Thread.Sleep(1000);
                Send(c, "\x01");
                Receive(c);
                Send(c, CxRecord("00,701,06,S123, , , , , , "));
                Receive(c);
                Send(c, "\x04");
                // After the instrument's EOT, the translator sends its own EOT and takes the line
                // with SOH.
                Assert.Equal("\x04\x01", ReadUntil(c, '\x01'));
                Send(c, "\x06");
                // The download record pads the sample ID to 11 characters.
                Assert.StartsWith("[00,701,01,00,00,0,RO,SE,S123       ,", ReadUntil(c, '\n'));
                Send(c, "\x06");
                Assert.Equal("\x04", Receive(c));
                Send(c, "\x01");
                Receive(c);
                Send(c, CxRecord("00,701,02,00,00001,01,05,S123"));
                Receive(c);
                Send(c, "\x04");
                Assert.Equal(kvStatusCode.Success, run.Wait<xwmStatusReport>().StatusCode);
            }
        }

        [Fact]
        public void TheEnvoyIsPolledForItsReportAndARefusedOrderGetsTheEnvoysReason()
        {
            // The param makes the translator poll every 2 s: STX, then after the ACK it sends "R"
            // and EOT.
            using (var run = new Own2Run("Envoy500", "insert into param values ('Envoy500', 'polling_period', '2', '')"))
            using (TcpClient c = Connect(run.Port))
            {
                // A 15 s receive timeout lets ReadUntil wait through at least one poll period.
                c.ReceiveTimeout = 15000;
                Assert.Equal("\x02", ReadUntil(c, '\x02'));
                Send(c, "\x06");
                Assert.Equal("R\x04", ReadUntil(c, '\x04'));
                Send(c, "000000000012345RS002GLU     5.2CREA     88\x04");
                string astm = run.Results();
                // The sample ID loses its leading zeros. CREA, the second test in the reply, gets
                // O record 2 and result number 1 within it.
                Assert.Contains("\rO|2|12345||^^^CREA|||||||||||SRM|", astm);
                Assert.Contains("\rR|1|^^^CREA|88|", astm);
                run.Server.SendOrder(run.Uid, Order);
                string order;
                // Polls that arrive before the order are refused with NAK. The order frame is
                // refused with NAK plus a reason byte, which the translator reports as the status
                // message checked below.
                do
                {
                    ReadUntil(c, '\x02');
                    Send(c, "\x06");
                    order = ReadUntil(c, '\x04');
                    Send(c, order == "R\x04" ? "\x15" : "\x15\x0c");
                }
                while (order == "R\x04");
                // Both tests of the order go out in one frame, with the sample ID zero-padded to
                // 15 characters.
                Assert.Equal("00000000000S123TSN0002GLU ALT 185\x04", order);
                xwmStatusReport status = run.Wait<xwmStatusReport>();
                Assert.Equal(kvStatusCode.Error, status.StatusCode);
                Assert.Equal("One or more analysis not present in the analyzer", status.StatusMessage);
            }
        }

        [Fact]
        public void EveryOrderOfAMessageGoesToTheEnvoy()
        {
            using (var run = new Own2Run("Envoy500", "insert into param values ('Envoy500', 'polling_period', '2', '')"))
            using (TcpClient c = Connect(run.Port))
            {
                c.ReceiveTimeout = 15000;
                Assert.Equal("\x02", ReadUntil(c, '\x02'));
                Send(c, "\x06");
                Assert.Equal("R\x04", ReadUntil(c, '\x04'));
                Send(c, "\x15");
                // A second O record, S124, is added to the same message; both orders must be sent.
                run.Server.SendOrder(run.Uid, Order.Replace("L|1|N\r", "O|2|S124||^^^GLU|R||||||A||||SRM\rL|1|N\r"));
                string sent = "";
                // The loop reads at most 10 frames and answers each non-poll frame with "Y". It
                // keeps the first 15 characters of each longer frame and stops once two
                // 16-character entries, 32 in total, are collected.
                for (int i = 0; i < 10 && sent.Length < 32; i++)
                {
                    ReadUntil(c, '\x02');
                    Send(c, "\x06");
                    string got = ReadUntil(c, '\x04');
                    Send(c, got == "R\x04" ? "\x15" : "Y");
                    if (got.Length > 15)
                        sent += got.Substring(0, 15) + " ";
                }
                Assert.Equal("00000000000S123 00000000000S124 ", sent);
            }
        }

        [Fact]
        public void LabelJobsReachThePrinterAlsoAfterItClosedTheConnection()
        {
            // The listener stands in for the printer on a free loopback port, and the translator
            // connects to it as a client with a 1 s retry interval.
            var printer = new TcpListener(IPAddress.Loopback, 0);
            printer.Start();
            string port = ((IPEndPoint)printer.LocalEndpoint).Port.ToString();
            using (var run = new Own2Run("LabelPrinter", "ClientSocket", new[] { "host_name", "127.0.0.1", "port_number", port, "retry_interval", "1" }))
            {
                foreach (string label in new[] { "^XA^FDS123^FS^XZ\n", "^XA^FDS888^FS^XZ\n" })
                {
                    run.Server.SendPrint(run.Uid, label);
                    var accept = printer.AcceptTcpClientAsync();
                    Assert.True(accept.Wait(30000), "no connection for " + label);
                    // Disposing p closes the printer's end, so the second label can only arrive
                    // over a new connection.
                    using (TcpClient p = accept.Result)
                    {
                        p.ReceiveTimeout = 30000;
                        Assert.Equal(label, Receive(p));
                    }
                }
                // The second status report, the one for the second label, is Success.
                Assert.Equal(kvStatusCode.Success, run.Wait<xwmStatusReport>(2).StatusCode);
            }
            printer.Stop();
        }
    }
}
