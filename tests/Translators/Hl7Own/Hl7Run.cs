// Test helper for the translators that frame HL7 themselves: the engine with its DataServer linked
// to the stand-in remote data server, and the translator's rows.
using System;
using System.Linq;
using System.Text;
using prineTia.Framework;
using prineTia.Stubs;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Translators.Hl7Own
{
    public sealed class Hl7Run : IDisposable
    {
        private readonly ServerRun m_run;

        /// <summary>
        /// Starts the stand-in server and the engine with the DataServer and the given rows; returns
        /// once the DataServer has logged in and sent its device list.
        /// </summary>
        public Hl7Run(params string[] sql_)
        {
            m_run = new ServerRun(sql_);
            Received<xwmDeviceInfo>();
        }

        public RemoteDataServer Server => m_run.Server;

        public StringBuilder Log => m_run.Log;

        public void Dispose() => m_run.Dispose();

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

        public void SendOrder(string module_, string astm_) => Server.SendOrder(Uid(module_), astm_);

        /// <summary>
        /// The first message of the type the server has received that matches (waits up to 10 s).
        /// </summary>
        public T Received<T>(Func<T, bool> match_ = null) where T : xWireMessageBase
        {
            T found = null;
            WaitFor(() => (found = m_run.Of<T>().FirstOrDefault(match_ ?? ((x_) => true))) != null);
            Assert.NotNull(found);
            return found;
        }

        /// <summary>
        /// The text of the blob of the first results the given module sent.
        /// </summary>
        public string ResultsText(string module_)
        {
            Guid uid = Uid(module_);
            return PacketEncoding.GetString(Received<xwmResults>((r_) => r_.SourceDeviceUid == uid).BinaryBlob);
        }

        public string OrderText(string module_)
        {
            Guid uid = Uid(module_);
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
            return m_run.Of<xwmStatusReport>().Count((r_) => r_.StatusCode == status_);
        }
    }
}
