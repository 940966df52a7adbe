// Test helper for the translators that frame HL7 themselves: the engine with its DataServer linked
// to the stand-in remote data server, the translator's rows, and the instrument's end of a socket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using prineTia.Core;
using prineTia.Framework;
using prineTia.Stubs;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Translators.Hl7Own
{
    public sealed class Hl7Run : IDisposable
    {
        public RemoteDataServer Server { get; }
        public StringBuilder Log { get; } = new StringBuilder();
        private readonly List<xWireMessageBase> m_received = new List<xWireMessageBase>();
        private readonly prineTiaEngine m_engine;

        /// <summary>
        /// Starts the stand-in server and the engine with the DataServer and the given rows; returns
        /// once the DataServer has logged in and sent its device list.
        /// </summary>
        public Hl7Run(params string[] sql_)
        {
            int port = FreePort();
            Server = new RemoteDataServer(port, TextWriter.Null);
            Server.Received += (xwm_) => { lock (m_received) m_received.Add(xwm_); };
            var sql = new List<string> { Module("DataServer", "DataServer", "DataServer", "ClientSocket", "host_name", "127.0.0.1", "port_number", port.ToString(), "retry_interval", "1") };
            sql.AddRange(sql_);
            m_engine = Start(Log, sql.ToArray());
            Received<xwmDeviceInfo>();
        }

        public void Dispose()
        {
            m_engine.Stop();
            Server.Stop();
        }

        /// <summary>
        /// A translator's rows: it and its connector (with the connector's params), then the
        /// translator's own params.
        /// </summary>
        public static string Translator(string name_, string subtype_, string connector_, string[] connectorParams_, params string[] params_)
        {
            var sb = new StringBuilder(Module(name_, subtype_, subtype_, connector_, connectorParams_));
            for (int i = 0; i + 1 < params_.Length; i += 2)
                sb.AppendFormat("insert into param values ('{0}', '{1}', '{2}', '');", name_, params_[i], params_[i + 1]);
            return sb.ToString();
        }

        public static string Instrument(string name_, string subtype_, int port_, params string[] params_)
        {
            return Translator(name_, subtype_, "ServerSocket", new[] { "port_number", port_.ToString() }, params_);
        }

        public static string Mllp(string text_) => "\v" + text_ + "\x1c\r";

        public static Guid ModuleUid(string name_) => ConfigDb.Instance.ReadModule(name_).module_uid;

        public void SendOrder(string module_, string astm_) => Server.SendOrder(ModuleUid(module_), astm_);

        /// <summary>
        /// The first message of the type the server has received that matches (waits up to 10 s).
        /// </summary>
        public T Received<T>(Func<T, bool> match_ = null) where T : xWireMessageBase
        {
            T found = null;
            WaitFor(() => { lock (m_received) return (found = m_received.OfType<T>().FirstOrDefault(match_ ?? ((x_) => true))) != null; });
            Assert.NotNull(found);
            return found;
        }

        /// <summary>
        /// The text of the blob of the first results (or order) the given module sent.
        /// </summary>
        public string ResultsText(string module_)
        {
            Guid uid = ModuleUid(module_);
            return PacketEncoding.GetString(Received<xwmResults>((r_) => r_.SourceDeviceUid == uid).BinaryBlob);
        }

        public string OrderText(string module_)
        {
            Guid uid = ModuleUid(module_);
            xwmOrder order = Received<xwmOrder>((o_) => o_.SourceDeviceUid == uid);
            Assert.Equal(kvKey.HL7, order.BlobType);
            return PacketEncoding.GetString(order.BinaryBlob);
        }

        /// <summary>
        /// How many status reports with the code the server has (after 1 s, for late ones).
        /// </summary>
        public int StatusCount(kvStatusCode status_)
        {
            System.Threading.Thread.Sleep(1000);
            lock (m_received)
                return m_received.OfType<xwmStatusReport>().Count((r_) => r_.StatusCode == status_);
        }

        /// <summary>
        /// Reads until the text ends with end_ (or the seconds pass); returns what came.
        /// </summary>
        public static string ReadUntil(TcpClient c_, string end_, int seconds_ = 5)
        {
            var sb = new StringBuilder();
            var buf = new byte[4096];
            for (DateTime stop = DateTime.Now.AddSeconds(seconds_); DateTime.Now < stop && !sb.ToString().EndsWith(end_);)
            {
                if (c_.Available > 0)
                    sb.Append(Encoding.ASCII.GetString(buf, 0, c_.GetStream().Read(buf, 0, buf.Length)));
                else
                    System.Threading.Thread.Sleep(20);
            }
            return sb.ToString();
        }
    }
}
