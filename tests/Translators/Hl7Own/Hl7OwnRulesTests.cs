/*
 * Checks rules shared by several translators run through Hl7Run. Each test starts its own engine
 * with just the modules it needs on free ports, plays the instrument or host over TCP, and ends
 * the run when its using block closes. The REST tests also start a RestHost on the module's port
 * and stop it in finally, so the host is shut down even when an assert fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using prineTia.Framework;
using prineTia.Stubs;
using Xunit;
using static prineTia.Tests.EngineRun;
using static prineTia.Tests.Translators.Hl7Own.Hl7Run;

namespace prineTia.Tests.Translators.Hl7Own
{
    /// <summary>
    /// Rules these translators share: the answer to a query with no order, framing by hand, and the
    /// REST link's failures.
    /// </summary>
    public class Hl7OwnRulesTests
    {
        [Fact]
        public void AQueryForASampleWithNoOrderGetsTheNotFoundAnswer()
        {
            int bs = FreePort(), clc = FreePort(), gc = FreePort();
            // ack_delay 0 is set for every instrument, so answers arrive without waiting.
            using (new Hl7Run(Instrument("BS200", "BS200", bs, "ack_delay", "0"), Instrument("CLC720", "CLC720", clc, "ack_delay", "0"), Instrument("Shimadzu", "Shimadzu", gc, "ack_delay", "0")))
            using (TcpClient bsClient = Connect(bs))
            using (TcpClient clcClient = Connect(clc))
            using (TcpClient gcClient = Connect(gc))
            {
                Send(bsClient, MindrayTests.Qry("BS-200", "S999"));
                // QAK|SR|NF is the answer to a query that found no order.
                Assert.EndsWith("\rQAK|SR|NF|\r\x1c\r", ReadUntil(bsClient, "\x1c\r"));
                Send(clcClient, MindrayTests.Qry("CLC720", "C999"));
                Assert.EndsWith("|QCK^Q02|8|P|2.3.1||||||ASCII|||\rMSA|AA|8|Message accepted|||0|\rERR|0|\rQAK|SR|NF|\r\x1c\r", ReadUntil(clcClient, "\x1c\r"));
                // This instrument does not use HL7 framing: ENQ, wait for ACK, then one STX to ETX
                // frame. Its unknown-sample query is answered with a bare NAK.
                Send(gcClient, "\x05");
                ReadUntil(gcClient, "\x06");
                Send(gcClient, "\x02SH999\r\x03");
                Assert.Equal("\x15", ReadUntil(gcClient, "\x15"));
            }
        }

        [Fact]
        public void AFrameAfterNoiseAndSplitOverTwoReadsIsOneMessage()
        {
            var ports = new Dictionary<string, int> { { "BS200", FreePort() }, { "CLC720", FreePort() }, { "AbacusHL7", FreePort() }, { "LabPakResultsIn", FreePort() } };
            var sql = new List<string>();
            foreach (var p in ports)
                sql.Add(Instrument(p.Key, p.Key, p.Value, "ack_delay", "0"));
            using (new Hl7Run(sql.ToArray()))
            {
                foreach (var p in ports)
                    using (TcpClient c = Connect(p.Value))
                    {
                        // The CR LF before the start byte is noise the reader must skip. The
                        // message is cut inside the OBR segment.
                        Send(c, "\r\n\vMSH|^~\\&|LAB|" + p.Key + "|||20240101120000||ORU^R01|C1|P|2.3||||0||ASCII|||\rPID|1|P1\rOBR|1|S1");
                        // The pause makes the second half arrive as a separate read.
                        System.Threading.Thread.Sleep(200);
                        Send(c, "|1||||||||||||||serum\rOBX|1|NM|GLU|Glucose|5.6|mmol/L|||||F||5.6|20240101120000\r\x1c\r");
                        // One AA acknowledgement for C1 shows both reads were joined into one
                        // message.
                        Assert.Contains("\rMSA|AA|C1", ReadUntil(c, "\x1c\r"));
                    }
            }
        }

        [Fact]
        public void AResultTheHostRejectsIsReportedAsFailed()
        {
            int port = FreePort();
            // Answer AE makes the host refuse each posted result.
            var host = new RestHost(port, TextWriter.Null) { Answer = "AE" };
            try
            {
                using (var run = new Hl7Run(PracticeFusionTests.Rest("PF-results", "PracticeFusionResults", port, "res1_endpoint", "/results", "res1_method", "POST")))
                {
                    run.Server.SendResults(Uid("PF-results"), kvKey.ASTM, "H|\\^&\rP|1\rO|1|S62||^^^GLU\rR|1|^^^GLU|96\rL|1|N\r");
                    xwmStatusReport status = run.Received<xwmStatusReport>();
                    // A refusal by the host must be reported as Failure with this text.
                    Assert.Equal(kvStatusCode.Failure, status.StatusCode);
                    Assert.StartsWith("Host Nak'ed message", status.StatusMessage);
                }
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void TheResultsPosterOpensAgainAfterTheHostWasAway()
        {
            int port = FreePort();
            RestHost host = null;
            try
            {
                using (var run = new Hl7Run(PracticeFusionTests.Rest("PF-results", "PracticeFusionResults", port, "res1_endpoint", "/results", "res1_method", "POST")))
                {
                    run.Server.SendResults(Uid("PF-results"), kvKey.ASTM, "H|\\^&\rP|1\rO|1|S63||^^^GLU\rR|1|^^^GLU|97\rL|1|N\r");
                    // No host is listening yet, so the first post is reported as a transport
                    // error.
                    Assert.StartsWith("Message Transport Error", run.Received<xwmStatusReport>().StatusMessage);
                    host = new RestHost(port, TextWriter.Null);
                    run.Server.SendResults(Uid("PF-results"), kvKey.ASTM, "H|\\^&\rP|1\rO|1|S64||^^^GLU\rR|1|^^^GLU|98\rL|1|N\r");
                    // Starting the host afterwards must be enough for the next result to be posted
                    // with Success.
                    Assert.NotNull(run.Received<xwmStatusReport>(s_ => s_.StatusCode == kvStatusCode.Success));
                }
            }
            finally
            {
                host?.Stop();
            }
        }

        [Fact]
        public void TheOrderPollerPollsAgainAfterTheHostWasAway()
        {
            int port = FreePort();
            RestHost host = null;
            try
            {
                using (var run = new Hl7Run(PracticeFusionTests.Rest("PF-orders", "PracticeFusionOrders", port, "polling_period", "1", "res1_endpoint", "/orders", "res1_method", "GET")))
                {
                    // The poller starts with nothing on its port and logs the transport error.
                    Assert.True(Logged(run.Log, "Rest Transport Error"));
                    host = new RestHost(port, TextWriter.Null);
                    host.Give("/api/orders", PracticeFusionTests.Orm);
                    // Once the host serves an order, the poller must fetch it on a later poll and
                    // pass it on.
                    Assert.Contains("|ORM^O01|PF71|", run.OrderText("PF-orders"));
                }
            }
            finally
            {
                host?.Stop();
            }
        }
    }
}
