// Test fixture: one engine with the DataServer on the stand-in data server and the ASTM translators
// 044-084 of part 2, each over its own ServerSocket with an instrument connected to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using prineTia.Framework;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Translators.Astm2
{
    public class Astm2Engine : IDisposable
    {
        // module name, translator (image), download_type
        static readonly string[][] s_Translators =
        {
            new[] { "Abaxis", "Abaxis", "Auto" },
            new[] { "Pentra400", "Pentra400", "Auto" },
            new[] { "Pentra400-U", "Pentra400", "UploadOnly" },
            new[] { "Panther", "Panther", "QueryBased" },
            new[] { "Vitros250", "Vitros250", "QueryBased" },
            new[] { "Act2Diff", "Act2Diff", "Auto" },
            new[] { "Pictus", "Pictus", "Auto" },
            new[] { "Liaison", "Liaison", "QueryBased" },
            new[] { "Liasys450", "Liasys450", "QueryBased" },
            new[] { "Liasys450-U", "Liasys450", "UploadOnly" },
            new[] { "AccessII", "AccessII", "Auto" },
            new[] { "Pictus400", "Pictus400", "QueryBased" },
            new[] { "SysmexXS", "SysmexXS", "Auto" },
        };

        readonly ServerRun m_run;
        readonly Dictionary<string, TcpClient> m_clients = new Dictionary<string, TcpClient>();

        public Astm2Engine()
        {
            var sql = new List<string>();
            var ports = new Dictionary<string, int>();
            foreach (string[] t in s_Translators)
            {
                ports[t[0]] = FreePort();
                sql.Add(Module(t[0], t[1], t[1], "ServerSocket", "port_number", ports[t[0]].ToString()));
                sql.Add(string.Format("insert into param values ('{0}', 'download_type', '{1}', ''); insert into param values ('{0}', 'download_period', '1', '');", t[0], t[2]));
            }
            m_run = new ServerRun(sql.ToArray());
            try
            {
                Assert.True(WaitFor(() => Of<xwmDeviceInfo>(Guid.Empty).Count > 0));
                foreach (string[] t in s_Translators)
                    m_clients[t[0]] = Connect(ports[t[0]]);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public TcpClient Client(string name_) => m_clients[name_];

        /// <summary>
        /// The wire messages of the type from the module (Guid.Empty: from anyone) the stand-in has received.
        /// </summary>
        public List<T> Of<T>(Guid source_) where T : xWireMessageBase => m_run.Of<T>().Where(x => source_ == Guid.Empty || x.SourceDeviceUid == source_).ToList();

        /// <summary>
        /// Sends the records as the instrument and returns the ASTM text of each xwmResults the
        /// translator posts for them (count_ of them).
        /// </summary>
        public List<string> Results(string name_, int count_, params string[] records_)
        {
            Guid uid = Uid(name_);
            int before = Of<xwmResults>(uid).Count;
            AstmInstrument.Send(Client(name_), records_);
            Assert.True(WaitFor(() => Of<xwmResults>(uid).Count >= before + count_));
            Thread.Sleep(300);
            return Of<xwmResults>(uid).Skip(before).Select(r => PacketEncoding.GetString(r.BinaryBlob)).ToList();
        }

        /// <summary>
        /// The stand-in sends the order to the module; then the instrument sends the query (if any)
        /// and receives what the translator downloads.
        /// </summary>
        public List<string> Download(string name_, string[] order_, params string[] query_)
        {
            SendOrder(name_, order_);
            if (query_.Length > 0)
            {
                Thread.Sleep(1000);     // the order is stored
                AstmInstrument.Send(Client(name_), query_);
            }
            return AstmInstrument.Receive(Client(name_));
        }

        public void SendOrder(string name_, string[] order_)
        {
            m_run.Server.SendOrder(Uid(name_), string.Join("\r", order_) + "\r");
        }

        /// <summary>
        /// The number of status reports with the code the module has sent, once there are count_ (or after 10 s).
        /// </summary>
        public int Statuses(string name_, kvStatusCode code_, int count_ = 1)
        {
            Guid uid = Uid(name_);
            Func<int> count = () => Of<xwmStatusReport>(uid).Count(x => x.StatusCode == code_);
            WaitFor(() => count() >= count_);
            Thread.Sleep(300);
            return count();
        }

        public void Dispose()
        {
            foreach (TcpClient c in m_clients.Values)
                c.Close();
            m_run.Dispose();
        }
    }
}
