/*
 * Engine tests of the DataServer module. A Qualigen translator on a ServerSocket takes result
 * lines from a test client, and the DataServer module carries them over its ClientSocket to a
 * RemoteDataServer, whose Received event the tests record. The tests cover turning result lines
 * into ASTM, a refused login, a lost link that leaves half a message, and results queued while no
 * server listens. Each test takes ports from FreePort, starts the engine on rows from Module and
 * DataServer, and stops both the engine and the server in finally, so a failed assert leaves no
 * listener bound.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using prineTia.Framework;
using prineTia.Stubs;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Engine
{
    public class DataServerTests
    {
        /// <summary>
        /// The Qualigen translator's rows, with a ServerSocket connector listening on port_.
        /// </summary>
        static string Qualigen(int port_) => Module("Qualigen", "Qualigen", "Qualigen", "ServerSocket", "port_number", port_.ToString());

        /// <summary>
        /// Subscribes to Received and returns the list it fills. Both the handler and the tests'
        /// reads lock the list, because Received may be raised on a thread other than the test's.
        /// </summary>
        static List<xwmResults> Results(RemoteDataServer server_)
        {
            var list = new List<xwmResults>();
            server_.Received += (xwm) => { if (xwm is xwmResults r) lock (list) list.Add(r); };
            return list;
        }

        [Fact]
        public void AResultLineReachesTheDataServerAsOneAstmMessage()
        {
            int serverPort = FreePort(), qualigenPort = FreePort();
            var server = new RemoteDataServer(serverPort, TextWriter.Null);
            // Results subscribes before the engine starts, so no message can arrive unseen.
            var results = Results(server);
            var engine = Start(new StringBuilder(), DataServer(serverPort), Qualigen(qualigenPort));
            try
            {
                // The nine-field form: a result in two values ("-1.25, 93 %") before the date.
                using (TcpClient c = Connect(qualigenPort))
                    Send(c, "+4.22748, 2022/05/12 15:50:08, Qualigen, UM1, 203310, 2\r\nnot a result\r\n" +
                        "-1.25, 93 %, 2022/05/12 15:51:09, Qualigen, UM1, 203410, 2, 02  5 25, 0\r\n");
                // The test waits for more than one message, then sleeps half a second before
                // asserting exactly two. This proves that "not a result" produced no message and
                // that nothing arrived late.
                Assert.True(WaitFor(() => { lock (results) return results.Count > 1; }));
                System.Threading.Thread.Sleep(500);
                Assert.Equal(2, results.Count);
                // Each result comes as a single ASTM blob, not one message per record.
                Assert.Equal(kvKey.ASTM, results[0].BlobType);
                string astm = PacketEncoding.GetString(results[0].BinaryBlob);
                // In the O record the first message carries "1" and the second "2". The test code
                // 203310 is the fifth comma-separated field of the first line.
                Assert.Contains("\rO|1|1||^^^203310|", astm);
                Assert.Contains("\rR|1|^^^203310|4.22748|", astm);
                astm = PacketEncoding.GetString(results[1].BinaryBlob);
                Assert.Contains("\rO|1|2||^^^203410|", astm);
                // Worked date: 2022/05/12 15:51:09 from the nine-field line becomes 20220512155109
                // in the record, followed by |||F.
                Assert.Contains("|20220512155109|||F\r", astm);
                // Only the first value, -1.25, becomes the R value. "93 %" does not appear there.
                Assert.Contains("\rR|1|^^^203410|-1.25|", astm);
            }
            finally
            {
                // Stopped in finally so the listeners on the ports are released even when an
                // assert fails.
                engine.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void ARefusedLoginLeavesTheLinkClosed()
        {
            int serverPort = FreePort();
            // With RefuseLogins set, the server answers the DataServer's login with a refusal.
            var server = new RemoteDataServer(serverPort, TextWriter.Null) { RefuseLogins = true };
            int logins = 0;
            server.Received += (xwm) => { if (xwm is xwmLogin) logins++; };
            var log = new StringBuilder();
            var engine = Start(log, DataServer(serverPort));
            try
            {
                Assert.True(Logged(log, "DataServer refused login."));
                // retry_interval is 1 second, so 2.5 seconds would give room for about two more
                // attempts. Still seeing exactly one login shows the module did not reconnect
                // after the refusal.
                System.Threading.Thread.Sleep(2500);
                Assert.Equal(1, logins);
            }
            finally
            {
                engine.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void APartOfAMessageLeftByALostLinkDoesNotSpoilTheNextLink()
        {
            int serverPort = FreePort(), qualigenPort = FreePort();
            // A bare TcpListener on the DataServer's port takes its first connection, writes three
            // bytes that make no whole message, and then closes the link.
            var first = new TcpListener(IPAddress.Loopback, serverPort);
            first.Start();
            var engine = Start(new StringBuilder(), DataServer(serverPort), Qualigen(qualigenPort));
            RemoteDataServer server = null;
            try
            {
                using (TcpClient link = first.AcceptTcpClient())
                {
                    link.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
                    System.Threading.Thread.Sleep(500);
                }
                // Stopping the first listener frees the port, so a real RemoteDataServer can bind
                // it for the DataServer's next connect.
                first.Stop();
                server = new RemoteDataServer(serverPort, TextWriter.Null);
                var results = Results(server);
                using (TcpClient c = Connect(qualigenPort))
                    Send(c, "+1.5, 2022/05/12 15:50:08, Qualigen, UM1, 203310, 2\r\n");
                // A message that arrives and parses shows the three leftover bytes were dropped
                // with the old link and not prefixed to the new one.
                Assert.True(WaitFor(() => { lock (results) return results.Count > 0; }));
            }
            finally
            {
                engine.Stop();
                server?.Stop();
            }
        }

        [Fact]
        public void ResultsQueuedWhileTheServerIsAwayAreSentWhenItReturns()
        {
            int serverPort = FreePort(), qualigenPort = FreePort();
            var engine = Start(new StringBuilder(), DataServer(serverPort), Qualigen(qualigenPort));
            RemoteDataServer server = null;
            try
            {
                // Sent while nothing listens on serverPort, so the DataServer's connects fail.
                using (TcpClient c = Connect(qualigenPort))
                    Send(c, "+1.5, 2022/05/12 15:50:08, Qualigen, UM1, 203310, 2\r\n");
                // Three seconds at a one-second retry_interval covers several failed connects
                // before the server appears.
                System.Threading.Thread.Sleep(3000);
                server = new RemoteDataServer(serverPort, TextWriter.Null);
                var results = Results(server);
                Assert.True(WaitFor(() => { lock (results) return results.Count > 0; }));
                // Single shows the queued result was delivered once, not once per retry.
                Assert.Contains("|1.5|", PacketEncoding.GetString(results.Single().BinaryBlob));
            }
            finally
            {
                engine.Stop();
                server?.Stop();
            }
        }
    }
}
