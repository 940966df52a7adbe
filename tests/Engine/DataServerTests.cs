using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        static string Qualigen(int port_) => Module("Qualigen", "Qualigen", "Qualigen", "ServerSocket", "port_number", port_.ToString());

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
            var results = Results(server);
            var engine = Start(new StringBuilder(), DataServer(serverPort), Qualigen(qualigenPort));
            try
            {
                using (TcpClient c = Connect(qualigenPort))
                    Send(c, "+4.22748, 2022/05/12 15:50:08, Qualigen, UM1, 203310, 2\r\nnot a result\r\n");
                Assert.True(WaitFor(() => { lock (results) return results.Count > 0; }));
                System.Threading.Thread.Sleep(500);
                xwmResults r = Assert.Single(results);
                Assert.Equal(kvKey.ASTM, r.BlobType);
                string astm = PacketEncoding.GetString(r.BinaryBlob);
                Assert.Contains("\rO|1|1||^^^203310|", astm);
                Assert.Contains("\rR|1|^^^203310|4.22748|", astm);
            }
            finally
            {
                engine.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void ARefusedLoginLeavesTheLinkClosed()
        {
            int serverPort = FreePort();
            var server = new RemoteDataServer(serverPort, TextWriter.Null) { RefuseLogins = true };
            int logins = 0;
            server.Received += (xwm) => { if (xwm is xwmLogin) logins++; };
            var log = new StringBuilder();
            var engine = Start(log, DataServer(serverPort));
            try
            {
                Assert.True(Logged(log, "DataServer refused login."));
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
        public void ResultsQueuedWhileTheServerIsAwayAreSentWhenItReturns()
        {
            int serverPort = FreePort(), qualigenPort = FreePort();
            var engine = Start(new StringBuilder(), DataServer(serverPort), Qualigen(qualigenPort));
            RemoteDataServer server = null;
            try
            {
                using (TcpClient c = Connect(qualigenPort))
                    Send(c, "+1.5, 2022/05/12 15:50:08, Qualigen, UM1, 203310, 2\r\n");
                System.Threading.Thread.Sleep(3000);
                server = new RemoteDataServer(serverPort, TextWriter.Null);
                var results = Results(server);
                Assert.True(WaitFor(() => { lock (results) return results.Count > 0; }));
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
