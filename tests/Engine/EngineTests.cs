using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using prineTia.Core;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests.Engine
{
    public class EngineTests
    {
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// A Passthrough translator over a ServerSocket connector on the given port.
        /// </summary>
        static string[] Passthrough(string name_, int port_, bool enabled_ = true)
        {
            return new[]
            {
                $"insert into module values ({(enabled_ ? 1 : 0)}, 1, 'translator', 'Passthrough', '{name_}', 'system', 'prineTia.Translator.Passthrough.dll', null, null, '{Guid.NewGuid()}', '')",
                $"insert into module values (1, 1, 'connector', 'ServerSocket', '{name_}-socket', '{name_}', 'prineTia.Connector.ServerSocket.dll', null, null, '{Guid.NewGuid()}', '')",
                $"insert into param values ('{name_}-socket', 'port_number', '{port_}', '')",
            };
        }

        static prineTiaEngine Start(StringBuilder log_, params string[][] sql_)
        {
            string db = TestDb.Create(Array.ConvertAll(sql_, (s) => string.Join(";", s)));
            ConfigDb.CloseInstance();
            var engine = new prineTiaEngine(db, null, (s) => { lock (log_) log_.Append(s); });
            engine.Start();
            return engine;
        }

        /// <summary>
        /// Connects once the engine's connector listens (within 5 s).
        /// </summary>
        static TcpClient Connect(int port_)
        {
            var c = new TcpClient();
            for (int i = 0; ; i++)
            {
                try
                {
                    c.Connect(IPAddress.Loopback, port_);
                    break;
                }
                catch (SocketException) when (i < 50)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            c.ReceiveTimeout = 3000;
            System.Threading.Thread.Sleep(300);   // the connector reports the connection to its translator
            return c;
        }

        static string Receive(TcpClient c_)
        {
            var buf = new byte[256];
            try
            {
                return Encoding.ASCII.GetString(buf, 0, c_.GetStream().Read(buf, 0, buf.Length));
            }
            catch (IOException)
            {
                return null;
            }
        }

        [Fact]
        public void BytesSentToAArriveAtBAlongTheRouteOnly()
        {
            int portA = FreePort(), portB = FreePort();
            var engine = Start(new StringBuilder(), Passthrough("A", portA), Passthrough("B", portB),
                new[] { "insert into route values (1, 'A', 'B', '')" });
            try
            {
                using (TcpClient a = Connect(portA), b = Connect(portB))
                {
                    a.GetStream().Write(Encoding.ASCII.GetBytes("ABC\r"), 0, 4);
                    Assert.Equal("ABC\r", Receive(b));

                    b.GetStream().Write(Encoding.ASCII.GetBytes("back"), 0, 4);
                    a.ReceiveTimeout = 1000;
                    Assert.Null(Receive(a));
                }
            }
            finally
            {
                engine.Stop();
            }
        }

        [Fact]
        public void ADisabledModuleIsNotStartedAndMessagesForItAreDropped()
        {
            int portA = FreePort(), portB = FreePort(), portC = FreePort();
            var log = new StringBuilder();
            var engine = Start(log, Passthrough("A", portA), Passthrough("B", portB, enabled_: false), Passthrough("C", portC),
                new[] { "insert into route values (1, 'A', 'B', '')", "insert into route values (1, 'A', 'C', '')" });
            try
            {
                using (TcpClient a = Connect(portA), c = Connect(portC))
                {
                    Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, portB));
                    a.GetStream().Write(Encoding.ASCII.GetBytes("XYZ"), 0, 3);
                    Assert.Equal("XYZ", Receive(c));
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
