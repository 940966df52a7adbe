/*
 * Engine tests of the tunnel modules. A ClientTunnel carries an HL7 result over a ClientSocket to
 * a ServerTunnel in the same engine, which routes it to a LabPakOrdersOut connecting to a listener
 * the test owns. A second test checks that an Act2Diff ASTM result enters the tunnel. Test-owned
 * listeners bind port 0 so the system picks a free port, which is then read back into the module's
 * params.
 */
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
            // The host listener is started before the engine so LP-out's ClientSocket finds it
            // listening.
            var host = new TcpListener(IPAddress.Loopback, 0);
            host.Start();
            int hostPort = ((IPEndPoint)host.LocalEndpoint).Port;
            // The data path is LP-in, then Tunnel-out over tunnelPort to Tunnel-in, then LP-out to
            // the host. The device_type row is keyed by the translator's name, not by its "-c"
            // connector.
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
                // AcceptTcpClient blocks until LP-out connects to the host.
                using (TcpClient lab = Connect(inPort))
                using (TcpClient toHost = host.AcceptTcpClient())
                {
                    // The message is framed with \v before it and \x1c\r after it, the MLLP start
                    // and end bytes.
                    Send(lab, "\vMSH|^~\\&|LABPAK|LAB|PRINETIA|SITE|20240101120000||ORU^R01|M1|P|2.3\rPID|1||12345||DOE^JOHN\rOBX|1|NM|GLU||95\r\x1c\r");
                    // LP-in answers the lab with a reply whose MSH swaps sender and receiver.
                    Assert.StartsWith("\vMSH|^~\\&|PRINETIA|SITE|LABPAK|LAB|", Receive(lab));
                    toHost.ReceiveTimeout = 30000;
                    // After the two routes and the tunnel, the host receives the message byte for
                    // byte as the lab sent it, frame included.
                    Assert.Equal("\vMSH|^~\\&|LABPAK|LAB|PRINETIA|SITE|20240101120000||ORU^R01|M1|P|2.3\rPID|1||12345||DOE^JOHN\rOBX|1|NM|GLU||95\r\x1c\r", Receive(toHost));
                }
            }
            finally
            {
                engine.Stop();
                host.Stop();
            }
        }

        [Fact]
        public void AnAct2DiffResultGoesIntoTheTunnelWithItsRecords()
        {
            int instrumentPort = FreePort();
            // Here the test itself plays the far end of the tunnel, accepting Tunnel-out's
            // connection.
            var tunnelPeer = new TcpListener(IPAddress.Loopback, 0);
            tunnelPeer.Start();
            var engine = Start(new StringBuilder(),
                Module("Act2Diff", "Act2Diff", "Act2Diff", "ServerSocket", "port_number", instrumentPort.ToString()),
                Module("Tunnel-out", "ClientTunnel", "ClientTunnel", "ClientSocket", "host_name", "127.0.0.1", "port_number", ((IPEndPoint)tunnelPeer.LocalEndpoint).Port.ToString()),
                "insert into param values ('Tunnel-out', 'device_type', 'Tunnel', '')",
                "insert into route values (1, 'Act2Diff', 'Tunnel-out', '')");
            try
            {
                using (TcpClient instrument = Connect(instrumentPort))
                using (TcpClient tunnel = tunnelPeer.AcceptTcpClient())
                {
                    // Sends one ASTM header, patient, order, result and terminator record as the
                    // instrument would.
                    AstmInstrument.Send(instrument, "H|\\^&|||ACT2DIFF|||||||P", "P|1", "O|1|S52||^^^DIF", "R|1|^^^WBC|7.5|10^3/uL||N||F", "L|1|N");
                    tunnel.ReceiveTimeout = 10000;
                    // The result record reaches the tunnel with its test and value intact.
                    Assert.Contains("R|1|^^^WBC|7.5", Receive(tunnel));
                }
            }
            finally
            {
                // Stopped in finally, like the listener after it, so the ports are freed even on
                // failure.
                engine.Stop();
                tunnelPeer.Stop();
            }
        }
    }
}
