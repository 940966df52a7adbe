// Test helper: runs the real engine on a prineTia.db made from the shipped schema, on loopback ports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using prineTia.Core;
using prineTia.Framework;

namespace prineTia.Tests
{
    public static class EngineRun
    {
        static readonly HashSet<int> s_GivenPorts = new HashSet<int>();

        /// <summary>
        /// A free port not given before in this run: the engines of test classes running at the same
        /// time must not be handed one port twice.
        /// </summary>
        public static int FreePort()
        {
            lock (s_GivenPorts)
                while (true)
                {
                    var l = new TcpListener(IPAddress.Loopback, 0);
                    l.Start();
                    int port = ((IPEndPoint)l.LocalEndpoint).Port;
                    l.Stop();
                    if (s_GivenPorts.Add(port))
                        return port;
                }
        }

        /// <summary>
        /// The rows of a translator under system and its connector (with its params).
        /// </summary>
        public static string Module(string name_, string subtype_, string image_, string connector_, params string[] connectorParams_)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("insert into module values (1, 1, 'translator', '{1}', '{0}', 'system', 'prineTia.Translator.{2}.dll', null, null, '{3}', '');", name_, subtype_, image_, Guid.NewGuid());
            sb.AppendFormat("insert into module values (1, 1, 'connector', '{1}', '{0}-c', '{0}', 'prineTia.Connector.{1}.dll', null, null, '{2}', '');", name_, connector_, Guid.NewGuid());
            for (int i = 0; i + 1 < connectorParams_.Length; i += 2)
                sb.AppendFormat("insert into param values ('{0}-c', '{1}', '{2}', '');", name_, connectorParams_[i], connectorParams_[i + 1]);
            return sb.ToString();
        }

        /// <summary>
        /// The rows of the DataServer on a ClientSocket to the stand-in data server on port_.
        /// </summary>
        public static string DataServer(int port_) => Module("DataServer", "DataServer", "DataServer", "ClientSocket",
            "host_name", "127.0.0.1", "port_number", port_.ToString(), "retry_interval", "1");

        public static Guid Uid(string name_) => ConfigDb.Instance.ReadModule(name_).module_uid;

        public static prineTiaEngine Start(StringBuilder log_, params string[] sql_) => Run(TestDb.Create(sql_), log_);

        /// <summary>
        /// Starts the engine on the prineTia.db, logging into log_.
        /// </summary>
        public static prineTiaEngine Run(string db_, StringBuilder log_)
        {
            ConfigDb.CloseInstance();
            var engine = new prineTiaEngine(db_, (s) => { lock (log_) log_.Append(s); });
            engine.Start();
            return engine;
        }

        /// <summary>
        /// Connects once the engine's connector listens (within 5 s).
        /// </summary>
        public static TcpClient Connect(int port_)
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
                    Thread.Sleep(100);
                }
            }
            c.ReceiveTimeout = 10000;
            Thread.Sleep(300);   // the connector reports the connection to its translator
            return c;
        }

        public static void Send(TcpClient c_, string text_)
        {
            byte[] b = Encoding.ASCII.GetBytes(text_);
            c_.GetStream().Write(b, 0, b.Length);
        }

        public static string Receive(TcpClient c_)
        {
            var buf = new byte[4096];
            try
            {
                return Encoding.ASCII.GetString(buf, 0, c_.GetStream().Read(buf, 0, buf.Length));
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Waits up to timeoutMs_ for the condition.
        /// </summary>
        public static bool WaitFor(Func<bool> condition_, int timeoutMs_ = 10000)
        {
            for (int t = 0; t < timeoutMs_; t += 100)
            {
                if (condition_())
                    return true;
                Thread.Sleep(100);
            }
            return condition_();
        }

        /// <summary>
        /// Waits up to 10 s for the text in the engine's log.
        /// </summary>
        public static bool Logged(StringBuilder log_, string text_) => WaitFor(() => { lock (log_) return log_.ToString().Contains(text_); });

        /// <summary>
        /// Reads until the text ends with end_ (or the seconds pass); returns what came.
        /// </summary>
        public static string ReadUntil(TcpClient c_, string end_, int seconds_ = 10)
        {
            var sb = new StringBuilder();
            var buf = new byte[4096];
            for (DateTime stop = DateTime.Now.AddSeconds(seconds_); DateTime.Now < stop && !sb.ToString().EndsWith(end_);)
            {
                if (c_.Available > 0)
                    sb.Append(Encoding.ASCII.GetString(buf, 0, c_.GetStream().Read(buf, 0, buf.Length)));
                else
                    Thread.Sleep(20);
            }
            return sb.ToString();
        }
    }
}
