// Tests of the download (063) and extract (011) libraries: the states they report, and the
// progress bar (014) following them as 066 passes them on.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AsyncTypes;
using Extensions;
using FileExtractor;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// The served collection shares one ServedFiles fixture, which provides the HTTP server and the
    /// display, among these tests.
    /// </summary>
    [Collection("served")]
    public class DownloadExtractTests
    {
        // Runs what the downloader posts at once.
        class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d_, object state_) { d_(state_); }
        }

        readonly ServedFiles m_Served;

        public DownloadExtractTests(ServedFiles served_) { m_Served = served_; }

        /// <summary>
        /// InlineContext is current only during the StartDownload call. Restoring the old context
        /// afterwards leaves the test thread unchanged for its awaits. Only the state of each
        /// report is recorded, and the download has a 15 s timeout.
        /// </summary>
        Task<bool> Download(string path_, string to_, List<State> states_)
        {
            var old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            var t = FileDownloader.FileDownloader.StartDownload(m_Served.Url + path_, to_, CancellationToken.None, TimeSpan.FromSeconds(15), (s, m, total, done) => states_.Add(s));
            SynchronizationContext.SetSynchronizationContext(old);
            return t;
        }

        [Fact]
        public async Task DownloaderReportsWorkingAndCompleteOrFailed()
        {
            // Seed 1 gives the same 300000 random bytes on every run, and the download is then
            // compared byte for byte.
            byte[] data = new byte[300000];
            new Random(1).NextBytes(data);
            m_Served.Serve("v/DataServer.zip", data, DateTime.UtcNow);
            // The dl folder does not exist beforehand.
            string to = Path.Combine(ServedFiles.NewDir(), "dl", "DataServer.zip");
            var states = new List<State>();
            Assert.True(await Download("v/DataServer.zip", to, states));
            Assert.Equal(State.Working, states[0]);
            Assert.Equal(State.Complete, states[states.Count - 1]);
            Assert.Equal(data, File.ReadAllBytes(to));

            states.Clear();
            // v/bin.zip was never served, so the download returns false after reporting one state,
            // Failed, and nothing else.
            Assert.False(await Download("v/bin.zip", to + "2", states));
            Assert.Equal(State.Failed, Assert.Single(states));
        }

        [Fact]
        public async Task ExtractorReportsEachFileAndTheBarFollows()
        {
            string dir = ServedFiles.NewDir(), zipFile = Path.Combine(dir, "bin.zip");
            // Three entries, one of them in a subfolder. Each entry's text is its own name, so the
            // extracted content can be checked.
            using (var zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
                foreach (string name in new[] { "a.dll", "b.dll", "sub/c.exe" })
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                        w.Write(name);
            var reported = new List<(State, string, long, long)>();
            Assert.True(await new ExtractFile().ExtractAsync(zipFile, Path.Combine(dir, "bin"), (s, m, total, done) => reported.Add((s, m, total, done))));
            // The bar on this thread, as 066 hands each state to it on its own.
            var bar = new ProgressBar();
            bar.Reset(100);
            // Each reported state is fed to the bar in order, and the bar's value is recorded
            // after each call.
            var seen = reported.ConvertAll(r => { bar.Inc(r.Item1, r.Item2, r.Item3, r.Item4); return (r.Item1, r.Item2, bar.Value); });
            // With a maximum of 100: the file count comes first at 0, the three Pending steps read
            // 33, 66 and 66, and only Finish brings the bar to 100.
            Assert.Equal(new[] { (State.Progress, "Files to Extract 3", 0), (State.Pending, "", 33), (State.Pending, "", 66), (State.Pending, "", 66), (State.Finish, "Extract Complete", 100) }, seen);
            Assert.Equal("sub/c.exe", File.ReadAllText(Path.Combine(dir, "bin", "sub", "c.exe")));
        }

        [Fact]
        public void BarStaysAtZeroWhileTheDownloadSizeIsUnknown()
        {
            var bar = new ProgressBar();
            bar.Reset(100);
            // A total of 0 with 8192 bytes done stands for an unknown size; the bar must not move.
            bar.Inc(State.Working, "", 0, 8192);
            Assert.Equal(0, bar.Value);
        }
    }
}
