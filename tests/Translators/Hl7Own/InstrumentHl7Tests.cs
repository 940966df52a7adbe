/*
 * Three instrument translators are each driven by a TcpClient playing the analyser on a free port.
 * Results written in are acknowledged on the socket and reach the server as ASTM results text.
 * Orders sent from the server are checked as the HL7 the translator writes out. The second test
 * also speaks an ENQ/ACK/EOT handshake with STX/ETX frames and gets its order only after querying
 * by sample ID; the third gets its orders as soon as the server sends them.
 */
using System.Net.Sockets;
using prineTia.Framework;
using Xunit;
using static prineTia.Tests.EngineRun;
using static prineTia.Tests.Translators.Hl7Own.Hl7Run;

namespace prineTia.Tests.Translators.Hl7Own
{
    /// <summary>
    /// 070 AbacusHL7 (results over MLLP), 082 Shimadzu (HL7 in STX/ETX frames, orders on query),
    /// 077 LiteDM (results in, orders out at once).
    /// </summary>
    public class InstrumentHl7Tests
    {
        [Fact]
        public void AbacusResultIsAckedInItsFrameAndReachesTheServerUnderTheControlId()
        {
            int port = FreePort();
            using (var run = new Hl7Run(Instrument("Abacus", "AbacusHL7", port)))
            using (TcpClient abx = Connect(port))
            {
                Send(abx, Mllp("MSH|^~\\&|ABX|3CT|||20240101120000||ORU^R01|123|P|2.3\rPID|1||M1||DOE^J\rOBR|1||||||20240101115500\rOBX|1|NM|WBC^WBC||6.1|10*9/l^10*9/l|||||F\r"));
                string ack = ReadUntil(abx, "\x1c\r");
                // The ACK's MSH starts with sender fields of the translator's own rather than
                // echoing the analyser's; only the start and the end with control ID 123 are
                // checked.
                Assert.StartsWith("\vMSH|^~\\&|A3CPC||PC||", ack);
                Assert.EndsWith("||ACK|123|P|2.3\rMSA|AA|123\r\x1c\r", ack);
                string astm = run.ResultsText("Abacus");
                Assert.Contains("\rP|1|M1|||DOE^J", astm);
                // OBR here holds no sample ID, and the O record's sample field carries 123, the
                // MSH control ID; the panel name appears though only WBC was sent.
                Assert.Contains("\rO|1|123||^Complete Blood Count^^CBC|||20240101115500|", astm);
                Assert.Contains("\rR|1|^WBC^^WBC|6.1|10*9/l|", astm);
            }
        }

        [Fact]
        public void ShimadzuAnswersAQueryWithTheOrderAndForwardsAResultFrame()
        {
            int port = FreePort();
            using (var run = new Hl7Run(Instrument("Shimadzu", "Shimadzu", port, "ack_delay", "0")))
            using (TcpClient gc = Connect(port))
            {
                // The order is queued before the query, and the 300 ms sleep gives it time to
                // reach the translator so the query finds it.
                run.SendOrder("Shimadzu", "H|\\^&|||LIS\rP|1|PID5|||SHO^KEN\rO|1|SH400||^^^ETOH|R||||||N||||SRM\rL|1|N\r");
                System.Threading.Thread.Sleep(300);
                Send(gc, "\x05");
                Assert.Equal("\x06", ReadUntil(gc, "\x06"));
                // A query frame is STX, the sample ID, CR and ETX, sent only after ENQ has been
                // answered with ACK.
                Send(gc, "\x02SH400\r\x03");
                string order = ReadUntil(gc, "\x03");
                // In this outgoing frame each segment ends with \r followed by \v, and a final \v
                // comes just before ETX.
                Assert.StartsWith("\x02MSH|^~\\&|DemoLab-LIS||||||ORU^R01||P|2.3\r\vPID|1|PID5|||SHO^KEN|", order);
                Assert.Contains("\r\vOBR|1|SH400||^ETOH\r\v\x03", order);
                Assert.Equal(kvStatusCode.Success, run.Received<xwmStatusReport>().StatusCode);
                // EOT closes the order exchange, and the translator answers it with ACK.
                Send(gc, "\x04");
                Assert.Equal("\x06", ReadUntil(gc, "\x06"));

                Send(gc, "\x05");
                Assert.Equal("\x06", ReadUntil(gc, "\x06"));
                // This result frame separates segments with \v alone; the ACK read next answers
                // the whole frame.
                Send(gc, "\x02MSH|^~\\&|GC2010|LAB|||20240101120000||ORU^R01|31|P|2.3\vPID|1|PID5||SHO^KEN\vOBR|1|SH400||^ETOH|||20240101115000\vOBX|1|NM|^ETOH||0.08|^g/dL|||||F|||20240101120000\x03");
                Assert.Equal("\x06", ReadUntil(gc, "\x06"));
                string astm = run.ResultsText("Shimadzu");
                // The sample ID comes from OBR, and the test code ^ETOH appears in both name and
                // code positions of the test field.
                Assert.Contains("\rO|1|SH400||^ETOH^^ETOH|||20240101115000", astm);
                Assert.Contains("\rR|1|^ETOH^^ETOH|0.08|g/dL|", astm);
            }
        }

        [Fact]
        public void LiteDMSendsEachOrderAtOnceAndForwardsAnAckedResult()
        {
            int port = FreePort();
            using (var run = new Hl7Run(Instrument("LiteDM", "LiteDM", port, "download_type", "Auto", "fileout_vtfs", "True")))
            using (TcpClient dm = Connect(port))
            {
                run.SendOrder("LiteDM", "H|\\^&|||LIS\rP|1||PID3||POE^ANN\rO|1|L300||^^^CBC|R\rL|1|N\r");
                run.SendOrder("LiteDM", "H|\\^&|||LIS\rP|1||PID4||LOE^BEN\rO|1|L301||^^^CBC|R\rL|1|N\r");
                // Reading up to the end of the second order collects both MLLP frames in one
                // string, in the order the two SendOrder calls were made.
                string orders = ReadUntil(dm, "OBR|1|L301||^CBC\r\x1c\r");
                Assert.Equal("\vMSH|^~\\&|prineTia\rPID|1||PID3||POE^ANN\rOBR|1|L300||^CBC\r\x1c\r\vMSH|^~\\&|prineTia\rPID|1||PID4||LOE^BEN\rOBR|1|L301||^CBC\r\x1c\r", orders);
                Send(dm, Mllp("MSH|^~\\&|LiteDM|LAB|||20240101120000||ORU^R01|22|P|2.3\rPID|1||PID3||POE^ANN\rORC|RE|L300\rOBR|1|L300||CBC^Complete blood count\rOBX|1|NM|WBC^White cells||7.2|10*9/l|4-10|N|||F\r"));
                Assert.Equal("\vMSH|^~\\&|LiteDM|LAB|||20240101120000||ACK^|22|P|2.3\r\nMSA|AA|22\r\n\x1c\r", ReadUntil(dm, "\x1c\r"));
                string astm = run.ResultsText("LiteDM");
                Assert.Contains("\rO|1|L300||^Complete blood count^^CBC|", astm);
                Assert.Contains("\rR|1|^White cells^^WBC|7.2|10*9/l|", astm);
                // StatusCount waits 1 s before counting, and exactly two Complete reports are
                // expected, one for each order.
                Assert.Equal(2, run.StatusCount(kvStatusCode.Complete));
            }
        }
    }
}
