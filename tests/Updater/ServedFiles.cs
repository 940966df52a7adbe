// Test helper: a folder served over HTTP by `python3 -m http.server` on a free loopback port (it
// sends Last-Modified and Content-Length), and an X display for the Windows Forms controls (Xvfb
// when DISPLAY is not set).
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
    public sealed class ServedFiles : IDisposable
    {
        public string Root { get; } = NewDir();
        public string Url { get; }
        Process m_Http;
        DesktopUI.Tests.Xvfb m_Xvfb;

        public ServedFiles()
        {
            m_Xvfb = new DesktopUI.Tests.Xvfb();
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            m_Http = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{Root}\"") { UseShellExecute = false, RedirectStandardError = true });
            m_Http.ErrorDataReceived += (s, e) => { };
            m_Http.BeginErrorReadLine();
            Url = $"http://127.0.0.1:{port}/";
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) { }
            }
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "updater-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes a served file whose Last-Modified is the given time.
        /// </summary>
        public void Serve(string path_, byte[] data_, DateTime modified_)
        {
            string file = Path.Combine(Root, path_);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data_);
            File.SetLastWriteTimeUtc(file, modified_);
        }

        public void Dispose()
        {
            m_Http.Kill();
            m_Xvfb.Dispose();
        }
    }

    [CollectionDefinition("served")]
    public class ServedCollection : ICollectionFixture<ServedFiles> { }
}
