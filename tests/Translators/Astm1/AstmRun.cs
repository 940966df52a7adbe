// Test helper: the real engine with one ASTM translator (module "T") over a ServerSocket, the
// instrument connected to it, and the DataServer logged in to the stand-in remote data server.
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

namespace prineTia.Tests.Translators.Astm1
{
    public sealed class AstmRun : IDisposable
    {
        public readonly RemoteDataServer Server;
        public readonly StringBuilder Log = new StringBuilder();
        public readonly int Port = FreePort();
        private readonly List<xWireMessageBase> m_received = new List<xWireMessageBase>();
        private prineTiaEngine m_engine;
        private TcpClient m_instrument;

        /// <summary>
        /// Starts the stand-in server and the engine with translator image_ (download_type given
        /// unless null, more statements in sql_); the instrument connects when first used.
        /// </summary>
        public AstmRun(string image_, string downloadType_, params string[] sql_)
        {
            int serverPort = FreePort();
            Server = new RemoteDataServer(serverPort, TextWriter.Null);
            Server.Received += (xwm) => { lock (m_received) m_received.Add(xwm); };
            var sql = new List<string>
            {
                Module("DataServer", "DataServer", "DataServer", "ClientSocket", "host_name", "127.0.0.1", "port_number", serverPort.ToString(), "retry_interval", "1"),
                Module("T", image_, image_, "ServerSocket", "port_number", Port.ToString()),
            };
            if (downloadType_ != null)
                sql.Add("insert into param values ('T', 'download_type', '" + downloadType_ + "', '')");
            sql.AddRange(sql_);
            m_engine = Start(Log, sql.ToArray());
        }

        public TcpClient Instrument
        {
            get
            {
                if (m_instrument == null)
                {
                    m_instrument = Connect(Port);
                    m_instrument.ReceiveTimeout = 10000;
                }
                return m_instrument;
            }
        }

        /// <summary>
        /// Stops the engine and starts it again on the same prineTia.db, the instrument away.
        /// </summary>
        public void Restart()
        {
            string db = ConfigDb.Instance.DatabasePath;
            m_instrument?.Close();
            m_instrument = null;
            m_engine.Stop();
            ConfigDb.CloseInstance();
            m_engine = new prineTiaEngine(db, null, (s) => { lock (Log) Log.Append(s); });
            m_engine.Start();
        }

        public Guid Uid => ConfigDb.Instance.ReadModule("T").module_uid;

        public void Send(params string[] records_) => AstmInstrument.Send(Instrument, records_);

        public List<string> Receive() => AstmInstrument.Receive(Instrument);

        public void Order(params string[] records_) => Server.SendOrder(Uid, string.Join("\r", records_) + "\r");

        /// <summary>
        /// The records of the next results message the stand-in server gets.
        /// </summary>
        public string[] Results() => PacketEncoding.GetString(Next<xwmResults>().BinaryBlob).Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);

        public xwmStatusReport Status() => Next<xwmStatusReport>();

        public bool Logged(string text_) => WaitFor(() => { lock (Log) return Log.ToString().Contains(text_); });

        /// <summary>
        /// Takes the first message of type T the server got, waiting up to 10 s.
        /// </summary>
        public T Next<T>() where T : xWireMessageBase
        {
            T found = null;
            Assert.True(WaitFor(() =>
            {
                lock (m_received)
                {
                    found = m_received.OfType<T>().FirstOrDefault();
                    m_received.Remove(found);
                    return found != null;
                }
            }), "no " + typeof(T).Name + " at the server");
            return found;
        }

        public bool Got<T>() where T : xWireMessageBase
        {
            lock (m_received)
                return m_received.OfType<T>().Any();
        }

        public void Dispose()
        {
            m_instrument?.Close();
            m_engine.Stop();
            Server.Stop();
        }
    }
}
