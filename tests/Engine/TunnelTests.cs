using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Engine
{
    public class TunnelTests
    {
        [Fact]
        public void AnHl7ResultTravelsThroughTheTunnelToTheHost()
        {
            int inPort = FreePort(), tunnelPort = FreePort();
            var host = new TcpListener(IPAddress.Loopback, 0);
            host.Start();
            int hostPort = ((IPEndPoint)host.LocalEndpoint).Port;
            var engine = Start(new StringBuilder(),
                Module("LP-in", "LabPakResultsIn", "LabPakResultsIn", "ServerSocket", "port_number", inPort.ToString()),
                Module("Tunnel-out", "ClientTunnel", "ClientTunnel", "ClientSocket", "host_name", "127.0.0.1", "port_number", tunnelPort.ToString(), "retry_interval", "1"),
                "insert into param values ('Tunnel-out', 'device_type', 'Tunnel', '')",
                Module("Tunnel-in", "ServerTunnel", "ServerTunnel", "ServerSocket", "port_number", tunnelPort.ToString()),
                Module("LP-out", "LabPakOrdersOut", "LabPakOrdersOut", "ClientSocket", "host_name", "127.0.0.1", "port_number", hostPort.ToString()),
                "insert into route values (1, 'LP-in', 'Tunnel-out', '')",
                "insert into route values (1, 'Tunnel-in', 'LP-out', '')");
            try
            {
                using (TcpClient lab = Connect(inPort))
                using (TcpClient toHost = host.AcceptTcpClient())
                {
                    Send(lab, "\vMSH|^~\\&|LABPAK|LAB|PRINETIA|SITE|20240101120000||ORU^R01|M1|P|2.3\rPID|1||12345||DOE^JOHN\rOBX|1|NM|GLU||95\r\x1c\r");
                    Assert.StartsWith("\vMSH|^~\\&|PRINETIA|SITE|LABPAK|LAB|", Receive(lab));
                    toHost.ReceiveTimeout = 30000;
                    Assert.Equal("\vMSH|^~\\&|LABPAK|LAB|PRINETIA|SITE|20240101120000||ORU^R01|M1|P|2.3\rPID|1||12345||DOE^JOHN\rOBX|1|NM|GLU||95\r\x1c\r", Receive(toHost));
                }
            }
            finally
            {
                engine.Stop();
                host.Stop();
            }
        }
    }
}
