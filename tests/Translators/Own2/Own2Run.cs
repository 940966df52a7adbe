// Test helper: the engine with one translator and the DataServer logged in to the stand-in data
// server; collects what the stand-in receives, and reads the instrument's end of a connection.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using prineTia.Framework;
using prineTia.Stubs;
using Xunit;

namespace prineTia.Tests.Translators.Own2
{
    public sealed class Own2Run : IDisposable
    {
        public int Port { get; } = EngineRun.FreePort();
        public Guid Uid { get; }
        readonly ServerRun m_run;

        /// <summary>
        /// The translator name_ (subtype and image name_) over a ServerSocket on Port.
        /// </summary>
        public Own2Run(string name_, params string[] sql_) : this(name_, "ServerSocket", null, sql_)
        {
        }

        public Own2Run(string name_, string connector_, string[] connectorParams_, params string[] sql_)
        {
            m_run = new ServerRun(new[] { EngineRun.Module(name_, name_, name_, connector_, connectorParams_ ?? new[] { "port_number", Port.ToString() }) }.Concat(sql_).ToArray());
            Uid = EngineRun.Uid(name_);
            Wait<xwmDeviceInfo>();
        }

        public RemoteDataServer Server => m_run.Server;

        /// <summary>
        /// The n-th message of type T the stand-in received (waits up to 15 s).
        /// </summary>
        public T Wait<T>(int n_ = 1) where T : xWireMessageBase
        {
            T found = null;
            Assert.True(EngineRun.WaitFor(() => (found = m_run.Of<T>().Skip(n_ - 1).FirstOrDefault()) != null, 15000),
                typeof(T).Name + " " + n_ + " not received");
            return found;
        }

        /// <summary>
        /// The ASTM text of the n-th xwmResults.
        /// </summary>
        public string Results(int n_ = 1)
        {
            xwmResults r = Wait<xwmResults>(n_);
            Assert.Equal(kvKey.ASTM, r.BlobType);
            return PacketEncoding.GetString(r.BinaryBlob);
        }

        /// <summary>
        /// Reads byte by byte up to and with the byte end_ (or the receive timeout).
        /// </summary>
        public static string ReadUntil(TcpClient c_, char end_)
        {
            var sb = new StringBuilder();
            int b;
            try
            {
                while ((b = c_.GetStream().ReadByte()) >= 0 && (sb.Append((char)b)[sb.Length - 1] != end_)) { }
            }
            catch (IOException)
            {
            }
            return sb.ToString();
        }

        public void Dispose() => m_run.Dispose();
    }
}
