using System.Net;
using System.Net.Sockets;
using System.Text;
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
            var engine = Start(log, Passthrough("A", portA), Passthrough("B", portB).Replace("(1, 1, 'translator'", "(0, 1, 'translator'"), Passthrough("C", portC),
                "insert into route values (1, 'A', 'B', '')", "insert into route values (1, 'A', 'C', '')");
            try
            {
                using (TcpClient a = Connect(portA), c = Connect(portC))
                {
                    Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, portB));
                    Send(a, "XYZ");
                    Assert.Equal("XYZ", Receive(c));

                    Send(c, "back");
                    a.ReceiveTimeout = 1000;
                    Assert.Null(Receive(a));
                }
                lock (log)
                    Assert.Contains("no running module", log.ToString());
            }
            finally
            {
                engine.Stop();
            }
        }
    }
}
