/*
 * Engine tests with Passthrough translators on ServerSocket connectors. They show that bytes
 * follow only the route rows and a disabled module is never started, that Stop returns while a
 * peer stops reading, and that ServerSocket serves the certificate its TLS settings name. Ports
 * come from FreePort and connections from Connect, which waits until the connector listens.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Engine
{
    public class EngineTests
    {
        static string Passthrough(string name_, int port_) => Module(name_, "Passthrough", "Passthrough", "ServerSocket", "port_number", port_.ToString());

        [Fact]
        public void BytesGoAlongTheRoutesOnlyAndThoseForADisabledModuleAreDropped()
        {
            int portA = FreePort(), portB = FreePort(), portC = FreePort();
            var log = new StringBuilder();
            // Replace changes the first column of B's translator row from 1 to 0, which leaves B
            // disabled. Routes go from A to B and from A to C only.
            var engine = Start(log, Passthrough("A", portA), Passthrough("B", portB).Replace("(1, 1, 'translator'", "(0, 1, 'translator'"), Passthrough("C", portC),
                "insert into route values (1, 'A', 'B', '')", "insert into route values (1, 'A', 'C', '')");
            try
            {
                using (TcpClient a = Connect(portA), c = Connect(portC))
                {
                    // Nothing listens on B's port, because the disabled module's connector is
                    // never started.
                    Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, portB));
                    Send(a, "XYZ");
                    // The route from A to C carries the bytes unchanged.
                    Assert.Equal("XYZ", Receive(c));

                    // There is no route from C to A. A's read therefore times out after one
                    // second, and Receive turns that IOException into null.
                    Send(c, "back");
                    a.ReceiveTimeout = 1000;
                    Assert.Null(Receive(a));
                }
                // The route from A to B has no running destination, and the engine logs that
                // instead of delivering.
                lock (log)
                    Assert.Contains("no running module", log.ToString());
            }
            finally
            {
                engine.Stop();
            }
        }

        [Fact]
        public void AStopDoesNotWaitForeverOnAPeerThatReadsNothing()
        {
            int portA = FreePort(), portB = FreePort();
            var engine = Start(new StringBuilder(), Passthrough("A", portA), Passthrough("B", portB), "insert into route values (1, 'A', 'B', '')");
            using (TcpClient a = Connect(portA), b = Connect(portB))
            {
                string chunk = new string('x', 65536);
                for (int i = 0; i < 256; i++)
                    Send(a, chunk);     // 16 MB that B never reads
                // Leaves time for the unread bytes to back up toward B before Stop is called.
                Thread.Sleep(2000);
                // Stop runs on a task so that a hang fails the assert after 30 seconds instead of
                // blocking the test run.
                Assert.True(Task.Run(() => engine.Stop()).Wait(30000));
            }
        }

        [Fact]
        public void ServerSocketTakesTheTlsCertificateItsSettingNames()
        {
            string dir = TestDb.NewDir(), pfx = Path.Combine(dir, "site.pfx");
            // Makes a one-day self-signed certificate with CN site-cert and an unencrypted key in
            // a fresh directory.
            Process.Start("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {dir}/key.pem -out {dir}/cert.pem -days 1 -subj /CN=site-cert").WaitForExit();
            // Packs key and certificate into a PKCS#12 file protected by the password pw, using
            // SHA1 and 3DES for key, certificate and MAC.
            Process.Start("openssl", $"pkcs12 -export -inkey {dir}/key.pem -in {dir}/cert.pem -out {pfx} -passout pass:pw -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1").WaitForExit();
            int port = FreePort();
            // The connector params turn on TLS, name the .pfx path and give its password.
            var engine = Start(new StringBuilder(), Module("A", "Passthrough", "Passthrough", "ServerSocket", "port_number", port.ToString(),
                "use_tls", "true", "tls_certificate", pfx, "tls_certificate_password", "pw"));
            try
            {
                using (TcpClient a = Connect(port))
                using (var tls = new SslStream(a.GetStream(), false, (sender_, certificate_, chain_, errors_) => true))
                {
                    // The validation callback accepts any certificate because it is self-signed.
                    // The assert then checks the server presented the named one and not some other
                    // certificate.
                    tls.AuthenticateAsClient("site-cert");
                    Assert.Contains("CN=site-cert", tls.RemoteCertificate.Subject);
                }
            }
            finally
            {
                engine.Stop();
            }
        }
    }
}
