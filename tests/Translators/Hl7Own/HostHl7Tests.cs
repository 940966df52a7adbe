/*
 * Three tests run host-side HL7 translators over loopback sockets. Each starts the engine with a
 * translator on a free port, plays the host with a TcpClient writing MLLP frames, and checks the
 * ACK written back and the order text the server receives. The last test also opens its own
 * listener for an outbound translator to connect to. A route row links the inbound translator to
 * that outbound one, so a message written to the inbound port should reach the listener unchanged.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;
using static prineTia.Tests.EngineRun;
using static prineTia.Tests.Translators.Hl7Own.Hl7Run;

namespace prineTia.Tests.Translators.Hl7Own
{
    /// <summary>
    /// The host-side HL7 translators: 018 AllScriptsOrders (orders and ADT in), 021 LabPakResultsIn
    /// (results in from the host, passed on as an order), 031 LabPakOrdersOut (HL7 out to the host).
    /// </summary>
    public class HostHl7Tests
    {
        /// <summary>
        /// Its control ID M51 must come back in the ACK, and its segments end in a bare \r; the
        /// second test makes a second message by replacing M51 with M52.
        /// </summary>
        const string Oru = "MSH|^~\\&|LABPAK|LAB|PRINETIA|SITE|20240101120000||ORU^R01|M51|P|2.3\rPID|1||12345||DOE^JOHN\rOBR|1|A51||GLU\rOBX|1|NM|GLU||95|mg/dL\r";

        [Fact]
        public void AllScriptsAcksAnOrderAndPassesItOnAsHl7()
        {
            int port = FreePort();
            using (var run = new Hl7Run(Instrument("AllScripts", "AllScriptsOrders", port)))
            using (TcpClient his = Connect(port))
            {
                Send(his, Mllp("MSH|^~\\&|ALLSCRIPTS|CLINIC|PRINETIA|LAB|20240101120000||ORM^O01|41|P|2.3\rPID|1||MRN41||DOE^JANE\rORC|NW|ORD41\rOBR|1|ORD41||CBC^Complete blood count\r"));
                // The ACK repeats the sender's MSH fields in their own order and answers AA for
                // control ID 41, but ends each segment with \r\n where the input used \r.
                Assert.Equal("\vMSH|^~\\&|ALLSCRIPTS|CLINIC|PRINETIA|LAB|20240101120000||ACK^|41|P|2.3\r\nMSA|AA|41\r\n\x1c\r", ReadUntil(his, "\x1c\r"));
                string order = run.OrderText("AllScripts");
                // The order blob keeps the incoming MSH line but its segment separators become
                // \r\n.
                Assert.StartsWith("MSH|^~\\&|ALLSCRIPTS|CLINIC|PRINETIA|LAB|20240101120000||ORM^O01|41|P|2.3\r\n", order);
                Assert.Contains("\r\nORC|NW|ORD41\r\nOBR|1|ORD41||CBC^Complete blood count\r\n", order);
            }
        }

        [Fact]
        public void LabPakResultsInAcksAResultAndSendsItsHl7AsAnOrder()
        {
            int port = FreePort();
            using (var run = new Hl7Run(Instrument("LP-in", "LabPakResultsIn", port)))
            using (TcpClient host = Connect(port))
            {
                // Two messages in one write: the first is taken up to its end.
                Send(host, Mllp(Oru) + Mllp(Oru.Replace("M51", "M52")));
                string ack = ReadUntil(host, "\x1c\r");
                Assert.StartsWith("\vMSH|^~\\&|PRINETIA|SITE|LABPAK|LAB|", ack);
                // Unlike the first test, this ACK swaps sender and receiver and keeps \r
                // separators; only its start and end are asserted.
                Assert.EndsWith("||ACK^R01|M51|P|2.3|||NE|\rMSA|AA|M51|Message Accepted\r\x1c\r", ack);
                // The blob equals the first message minus its last \r, so nothing of the second
                // message in the same write is in it.
                Assert.Equal(Oru.TrimEnd('\r'), run.OrderText("LP-in"));
            }
        }

        [Fact]
        public void LabPakOrdersOutDeliversWhatLabPakResultsInRoutesToIt()
        {
            int inPort = FreePort();
            // Port 0 lets the operating system choose; reading it back gives the port the outbound
            // translator's ClientSocket is set to dial.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int hostPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                using (var run = new Hl7Run(Instrument("LP-in", "LabPakResultsIn", inPort),
                    Module("LP-out", "LabPakOrdersOut", "LabPakOrdersOut", "ClientSocket", "host_name", "127.0.0.1", "port_number", hostPort.ToString()),
                    "insert into route values (1, 'LP-in', 'LP-out', '')"))
                using (TcpClient lab = Connect(inPort))
                using (TcpClient toHost = listener.AcceptTcpClient())
                {
                    Send(lab, Mllp(Oru));
                    Assert.Equal(Mllp(Oru), ReadUntil(toHost, "\x1c\r"));
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
