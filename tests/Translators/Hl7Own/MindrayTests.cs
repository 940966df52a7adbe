/*
 * Two analyser translators take results in and answer order queries. Each test queues an order
 * from the server and writes an MLLP results message, then checks the exact ACK and the ASTM
 * results. It then sends a query built by Qry for the same sample and reads the reply up to its
 * DSC segment. The first test also acknowledges the query reply and expects a Complete status; the
 * second expects Success without sending one.
 */
using System.Linq;
using System.Net.Sockets;
using prineTia.Framework;
using Xunit;
using static prineTia.Tests.EngineRun;
using static prineTia.Tests.Translators.Hl7Own.Hl7Run;

namespace prineTia.Tests.Translators.Hl7Own
{
    /// <summary>
    /// The Mindray-style analysers (005 BS200, 059 CLC720): results in, orders when they query.
    /// </summary>
    public class MindrayTests
    {
        /// <summary>
        /// Qry builds an MLLP-framed QRY^Q02 with control ID 8; app_ fills the MSH sender field and
        /// the QRF filter, and the sample ID goes into QRD.
        /// </summary>
        public static string Qry(string app_, string sampleId_) =>
            Mllp("MSH|^~\\&|Mindray|" + app_ + "|||20240101120100||QRY^Q02|8|P|2.3.1||||||ASCII|||\rQRD|20240101120100|R|D|1|||RD|" + sampleId_ + "|OTH|||T|\rQRF|" + app_ + "|20240101000000|20240101235959|||RCT|COR|ALL||\r");

        [Fact]
        public void Bs200AcksAResultAndAnswersAQueryWithTheOrderThenReportsItsAck()
        {
            int port = FreePort();
            using (var run = new Hl7Run(Instrument("BS200", "BS200", port, "ack_delay", "0")))
            using (TcpClient bs = Connect(port))
            {
                run.SendOrder("BS200", "H|\\^&|||LIS\rP|1||PID1||DOE^JOHN\rO|1|S100||^^^GLU\\^^^ALT|R||||||N||||SRM\rL|1|N\r");
                Send(bs, Mllp("MSH|^~\\&|Mindray|BS-200|||20240101120000||ORU^R01|7|P|2.3.1||||0||ASCII|||\rPID|1|PID1\rOBR|1|S100|1||||||||||||||serum\rOBX|1|NM|GLU|Glucose|5.6|mmol/L\r"));
                // The ACK copies the incoming MSH with type ACK^R01 and answers AA with the same
                // control ID 7 and fixed text.
                Assert.Equal("\vMSH|^~\\&|Mindray|BS-200|||20240101120000||ACK^R01|7|P|2.3.1||||0||ASCII|||\rMSA|AA|7|Message accepted|||0|\r\x1c\r", ReadUntil(bs, "\x1c\r"));
                string astm = run.ResultsText("BS200");
                // The O record's priority, N and SRM fields match those of the queued order, while
                // the sample ID matches both.
                Assert.Contains("\rO|1|S100|||R||||||N||||SRM|", astm);
                Assert.Contains("\rR|1|^^^GLU|5.6|mmol/L|", astm);

                Send(bs, Qry("BS-200", "S100"));
                // The reply holds a QCK message followed by a DSR, so reading stops only at the
                // DSR's closing DSC segment.
                string reply = ReadUntil(bs, "DSC||\r\x1c\r");
                Assert.Contains("||QCK^Q02|", reply);
                Assert.Contains("||DSR^Q03|", reply);
                // DSP 3 carries the patient name given name first, reversed from the order's
                // last^first form.
                Assert.Contains("\rDSP|3||JOHN DOE|||\rDSP|4||", reply);
                // DSP 26 holds serum, the sample type sent in the earlier OBR, not the SRM
                // specimen field of the order.
                Assert.Contains("\rDSP|26||serum|||\r", reply);
                // Each test in the order's repeat becomes its own DSP, numbered from 29 up, and
                // DSC closes the list.
                Assert.Contains("\rDSP|29||GLU^^^|||\rDSP|30||ALT^^^|||\rDSC||\r", reply);
                // This ACK^Q03 answers the DSR; only after it does the Complete status report
                // come.
                Send(bs, Mllp("MSH|^~\\&|Mindray|BS-200|||20240101120105||ACK^Q03|9|P|2.3.1\rMSA|AA|1\r"));
                Assert.Equal(kvStatusCode.Complete, run.Received<xwmStatusReport>().StatusCode);
            }
        }

        [Fact]
        public void Clc720AcksAResultInSingleByteFramesAndAnswersAQueryWithTheOrder()
        {
            int port = FreePort();
            using (var run = new Hl7Run(Instrument("CLC720", "CLC720", port, "ack_delay", "0")))
            using (TcpClient clc = Connect(port))
            {
                run.SendOrder("CLC720", "H|\\^&|||LIS\rP|1||PID2||ROE^JANE\rO|1|C200||^^^TP|R||||||N||||URN\rL|1|N\r");
                Send(clc, Mllp("MSH|^~\\&|Mindray|CLC720|||20240101120000||ORU^R01|11|P|2.3.1||||0||ASCII|||\rPID|1|PID2\rOBR|1|C200|1||||||||||||urine\rOBX|1|NM|TP|Total protein|70|g/L|||||F||70|20240101120000\rOBX|2|NM|ALB|Albumin|40|g/L|||||F||40|20240101120000\r"));
                Assert.Equal("\vMSH|^~\\&|Mindray|CLC720|||20240101120000||ACK^R01|11|P|2.3.1||||0||ASCII|||\rMSA|AA|11|Message accepted|||0|\r\x1c\r", ReadUntil(clc, "\x1c\r"));
                string astm = run.ResultsText("CLC720");
                Assert.Contains("\rO|1|C200|||R||||||N||||URN", astm);
                Assert.Contains("\rR|1|^Total protein^^TP|70|g/L||||F|||20240101120000\r", astm);
                Assert.Contains("\rR|2|^Albumin^^ALB|40|g/L|", astm);

                Send(clc, Qry("CLC720", "C200"));
                string reply = ReadUntil(clc, "DSC||\r\x1c\r");
                Assert.StartsWith("\vMSH|^~\\&|||TorsaLor|xLab|", reply);
                // The QCK message carries control ID 1, echoes the query's control ID 8 in MSA
                // with ERR and QAK segments, and the DSR frame follows it directly.
                Assert.Contains("|QCK^Q02|1|P|2.3.1||||||ASCII|||\rMSA|AA|8|Message accepted|||0|\rERR|0|\rQAK|SR|OK|\r\x1c\r\vMSH|", reply);
                Assert.Contains("\rDSP|26||urine|||\r", reply);
                Assert.Contains("\rDSP|29||TP^^^|||\rDSC||\r", reply);
                // Here the status is Success, and no ACK to the DSR is sent first.
                Assert.Equal(kvStatusCode.Success, run.Received<xwmStatusReport>().StatusCode);
            }
        }
    }
}
