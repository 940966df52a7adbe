// Test helper: the real engine with one ASTM translator (module "T") over a ServerSocket, the
// instrument connected to it, and the DataServer logged in to the stand-in remote data server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using prineTia.Framework;
using prineTia.Stubs;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Translators.Astm1
{
    public sealed class AstmRun : IDisposable
    {
        public readonly int Port = FreePort();
        private readonly ServerRun m_run;
        private TcpClient m_instrument;

        /// <summary>
        /// Starts the stand-in server and the engine with translator image_ (download_type given
        /// unless null, more statements in sql_); the instrument connects when first used.
        /// </summary>
        public AstmRun(string image_, string downloadType_, params string[] sql_)
        {
            var sql = new List<string> { Module("T", image_, image_, "ServerSocket", "port_number", Port.ToString()) };
            if (downloadType_ != null)
                sql.Add("insert into param values ('T', 'download_type', '" + downloadType_ + "', '')");
            sql.AddRange(sql_);
            m_run = new ServerRun(sql.ToArray());
        }

        public RemoteDataServer Server => m_run.Server;

        public TcpClient Instrument => m_instrument ?? (m_instrument = Connect(Port));

        /// <summary>
        /// Stops the engine and starts it again on the same prineTia.db, the instrument away.
        /// </summary>
        public void Restart()
        {
            string db = ConfigDb.Instance.DatabasePath;
            m_instrument?.Close();
            m_instrument = null;
            m_run.Engine.Stop();
            m_run.Engine = Run(db, m_run.Log);
        }

        public Guid Uid => EngineRun.Uid("T");

        public void Send(params string[] records_) => AstmInstrument.Send(Instrument, records_);

        public List<string> Receive() => AstmInstrument.Receive(Instrument);

        public void Order(params string[] records_) => Server.SendOrder(Uid, string.Join("\r", records_) + "\r");

        /// <summary>
        /// The records of the next results message the stand-in server gets.
        /// </summary>
        public string[] Results() => PacketEncoding.GetString(Next<xwmResults>().BinaryBlob).Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);

        public xwmStatusReport Status() => Next<xwmStatusReport>();

        public bool Logged(string text_) => EngineRun.Logged(m_run.Log, text_);

        /// <summary>
        /// Takes the first message of type T the server got, waiting up to 10 s.
        /// </summary>
        public T Next<T>() where T : xWireMessageBase
        {
            T found = null;
            Assert.True(WaitFor(() =>
            {
                lock (m_run.Received)
                {
                    found = m_run.Received.OfType<T>().FirstOrDefault();
                    m_run.Received.Remove(found);
                    return found != null;
                }
            }), "no " + typeof(T).Name + " at the server");
            return found;
        }

        public bool Got<T>() where T : xWireMessageBase => m_run.Of<T>().Any();

        public void Dispose()
        {
            m_instrument?.Close();
            m_run.Dispose();
        }
    }
}
