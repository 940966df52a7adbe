// Test helper: the engine with its DataServer logged in to the stand-in data server and one translator under test
// (module "T"); collects what reaches the stand-in and reads the instrument's answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using prineTia.Framework;
using prineTia.Stubs;
using Xunit;
using static prineTia.Tests.EngineRun;

namespace prineTia.Tests.Translators.Own1
{
    public sealed class OwnRun : IDisposable
    {
        public readonly int Port = FreePort();
        public readonly string Dir = TestDb.NewDir();
        readonly ServerRun m_run;

        /// <summary>
        /// Translator T over a ServerSocket on Port, or over a ServerFileIO reading Dir (fileExt_ given).
        /// </summary>
        public OwnRun(string image_, string fileExt_ = null)
        {
            string connector = fileExt_ == null
                ? Module("T", image_, image_, "ServerSocket", "port_number", Port.ToString())
                : Module("T", image_, image_, "ServerFileIO", "file_unc", Dir, "file_name", "*", "file_ext", fileExt_, "polling_period", "1", "file_vtfs", "True");
            m_run = new ServerRun(connector);
            Wait<xwmDeviceInfo>(1);
        }

        public RemoteDataServer Server => m_run.Server;

        public Guid ModuleUid => Wait<xwmDeviceInfo>(1)[0].Devices.First((d) => d.DeviceName == "T").DeviceUid;

        /// <summary>
        /// The messages of type X the stand-in got, once there are count_ (within 10 s).
        /// </summary>
        public List<X> Wait<X>(int count_) where X : xWireMessageBase
        {
            List<X> list = null;
            Assert.True(WaitFor(() => (list = m_run.Of<X>()).Count >= count_), "waiting for " + typeof(X).Name);
            return list;
        }

        /// <summary>
        /// The ASTM texts of the results, once there are count_, and none more within 1.5 s.
        /// </summary>
        public List<string> Results(int count_)
        {
            Wait<xwmResults>(count_);
            Thread.Sleep(1500);
            return Wait<xwmResults>(count_).Select((r) => { Assert.Equal(kvKey.ASTM, r.BlobType); return PacketEncoding.GetString(r.BinaryBlob); }).ToList();
        }

        /// <summary>
        /// What the translator answers within timeoutMs_ (until it is quiet for 300 ms).
        /// </summary>
        public static string Answer(TcpClient c_, int timeoutMs_ = 10000)
        {
            var sb = new StringBuilder();
            var buf = new byte[4096];
            int quiet = 0;
            for (int t = 0; t < timeoutMs_ && (sb.Length == 0 || quiet < 300); t += 50)
            {
                if (c_.Available > 0)
                {
                    sb.Append(PacketEncoding.GetString(buf, 0, c_.GetStream().Read(buf, 0, buf.Length)));
                    quiet = 0;
                    continue;
                }
                Thread.Sleep(50);
                quiet += 50;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Puts a file into the watched folder in one step, as a finished export.
        /// </summary>
        public void Drop(string name_, string text_)
        {
            string tmp = Path.Combine(TestDb.NewDir(), name_);
            File.WriteAllText(tmp, text_);
            File.Move(tmp, Path.Combine(Dir, name_));
        }

        public void Dispose() => m_run.Dispose();
    }
}
