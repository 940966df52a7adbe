// Tests of the updater library (022): the update XML read into its queues, the prineTia section
// with its service in Mono's registry, the Last-Modified check against the served file, and the
// extract of a good and of a bad zip.
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using prineTia.Framework;
using SQLite;
using xUpdate.Framework;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Tests in the "served" collection run one at a time, which matters because xUpdateConfig's
    /// lists, xUpdateHelper and WebDownload are used through their types and so share state between
    /// tests.
    /// </summary>
    [Collection("served")]
    public class UpdaterTests
    {
        readonly ServedFiles m_Served;
        /// <summary>
        /// xunit builds a new instance for each test, so this folder and the log under it belong to
        /// one test.
        /// </summary>
        readonly string m_Dir = ServedFiles.NewDir();
        readonly string m_Log;

        public UpdaterTests(ServedFiles served_)
        {
            m_Served = served_;
            m_Log = Path.Combine(m_Dir, "update.log");
            File.WriteAllText(m_Log, "");
            var control = new xUpdateControl();
            control.Initialize(m_Log);
            xUpdateHelper.Initialize(control);
            WebDownload.Initialize(control);
            WebDownload.oUrl = served_.Url;
        }

        [Fact]
        public void ConfigQueuesANewerProgramAndBacksUpTheInstalledOne()
        {
            m_Served.Serve("xLab/Release/AnyCPU/bin.zip", new byte[] { 1 }, new DateTime(2020, 1, 1));
            string bin = Path.Combine(m_Dir, "xLab", "bin"), downloads = Path.Combine(m_Dir, "downloads");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "xLab.exe"), "9");
            string config = Path.Combine(m_Dir, "Config.xml");
            File.WriteAllText(config, $@"<xUpdate><xLab>
  <update><dbType>sqlite</dbType><dbName>xLab.db</dbName></update>
  <progs><ftpPath>xLab/Release</ftpPath><fileName>bin.zip</fileName><downloadPath>{downloads}</downloadPath><extractPath>{bin}</extractPath></progs>
</xLab></xUpdate>");

            // The callback answers false, the same as Cancel in UpdateForm.AskRetry, so any prompt
            // stops the run; the asserts expect Initialize to return true.
            Assert.True(xUpdateConfig.Initialize(config, m => false));
            // The <update> part names no file: only the program is left queued.
            var dl = Assert.Single(xUpdateConfig.m_DownloadList, d => d.dstPath != null);
            Assert.Equal(("xLab/Release/AnyCPU", "bin.zip", downloads), (dl.ftpPath, dl.fileName, dl.dstPath));
            var ex = Assert.Single(xUpdateConfig.m_ExtractList, x => x.dstPath != null);
            Assert.Equal((downloads, "bin.zip", bin), (ex.srcPath, ex.fileName, ex.dstPath));
            Assert.Equal("xLab.db", Assert.Single(xUpdateConfig.m_ScriptList).dbName);
            // The installed exe's old text "9" is expected in a sibling folder named bin plus
            // "-backup".
            Assert.Equal("9", File.ReadAllText(Path.Combine(bin + "-backup", "xLab.exe")));

            // Downloaded since: nothing left queued, the script dropped.
            Directory.CreateDirectory(downloads);
            // Writes the same bytes the server holds into the download folder; after this, every
            // download item has a null dstPath and no script is queued.
            File.WriteAllBytes(Path.Combine(downloads, "bin.zip"), new byte[] { 1 });
            Assert.True(xUpdateConfig.Initialize(config, m => false));
            Assert.All(xUpdateConfig.m_DownloadList, d => Assert.Null(d.dstPath));
            Assert.Empty(xUpdateConfig.m_ScriptList);

            // The same for an installed DataServer that needs no update.
            File.WriteAllText(Path.Combine(bin, "DataServer.exe"), "9");
            // Replacing "xLab>" renames both <xLab> and </xLab> to dataserver, while the ftpPath
            // xLab/Release has no '>' and stays as it is.
            File.WriteAllText(config, File.ReadAllText(config).Replace("xLab>", "dataserver>"));
            Assert.True(xUpdateConfig.Initialize(config, m => false));
            Assert.Empty(xUpdateConfig.m_ScriptList);
        }

        [Fact]
        public void PrineTiaSectionStopsTheRegisteredServiceAndSetsItsDbPath()
        {
            // Mono keeps Registry.LocalMachine under this folder: set before the first registry use.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", m_Dir);
            string bin = Path.Combine(m_Dir, "prineTia", "bin"), downloads = Path.Combine(m_Dir, "downloads"), key = @"SYSTEM\CurrentControlSet\Services\prineTia";
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue("ImagePath", Path.Combine(bin, "prineTia.Core.exe"));
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "prineTia.Core.exe"), "1");
            string zip = Path.Combine(m_Dir, "bin.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("prineTia.Core.exe").Open()))
                w.Write("2");
            m_Served.Serve("prineTia/Release/AnyCPU/bin.zip", File.ReadAllBytes(zip), DateTime.UtcNow.AddDays(-1));
            string config = Path.Combine(m_Dir, "Config.xml");
            File.WriteAllText(config, $@"<xUpdate><prineTia>
  <update><serviceName>prineTia</serviceName><dbPath>{m_Dir}</dbPath><dbName>prineTia.db</dbName></update>
  <progs><ftpPath>prineTia/Release</ftpPath><fileName>bin.zip</fileName><downloadPath>{downloads}</downloadPath><extractPath>{bin}</extractPath></progs>
</prineTia></xUpdate>");

            Assert.True(xUpdateConfig.Initialize(config, m => false));
            // Downloads only the one item still queued, into the downloads folder that the extract
            // item then reads from.
            WebDownload.DownloadWait(Assert.Single(xUpdateConfig.m_DownloadList, d => d.dstPath != null));
            Assert.True(xUpdateHelper.Extract(Assert.Single(xUpdateConfig.m_ExtractList, x => x.dstPath != null)));
            Assert.Equal("2", File.ReadAllText(Path.Combine(bin, "prineTia.Core.exe")));
            Assert.Equal("1", File.ReadAllText(Path.Combine(bin + "-backup", "prineTia.Core.exe")));
            // The expected paths are joined with '/', e.g. "<dir>/prineTia.db".
            Assert.Equal($"\"{bin}/prineTia.Core.exe\" --db-path=\"{m_Dir}/prineTia.db\"", Registry.LocalMachine.OpenSubKey(key).GetValue("ImagePath"));
        }

        [Fact]
        public void SqliteUpdateBacksUpAndRunsOnlyWhenTheStoredVersionDiffers()
        {
            string scripts = Path.Combine(m_Dir, "scripts");
            Directory.CreateDirectory(scripts);
            File.WriteAllText(Path.Combine(scripts, "version.txt"), "schema_version=2|second schema");
            using (var db = new SQLiteConnection(Path.Combine(m_Dir, "xPortal.db")))
            {
                db.Execute("create table info (name text primary key, value text, description text)");
                db.Execute("insert into info values ('schema_version', '2', 'second schema')");
            }
            var script = new xUpdateScript { dbType = "sqlite", dbName = "xPortal.db", dbPath = m_Dir, scriptPath = scripts };

            // Already at 2: no backup. At 1: backed up once.
            xUpdateHelper.UpdateDatabaseInfo(script);
            Assert.Empty(Directory.GetDirectories(m_Dir, "Backup-*"));
            // Stores version 1, which no longer matches the 2 in version.txt, so the next call
            // must make exactly one Backup-* folder.
            ConfigDb.Instance.InsertOrReplaceInfoParam(new xInfo { name = "schema_version", value = "1", description = "" });
            xUpdateHelper.UpdateDatabaseInfo(script);
            Assert.Single(Directory.GetDirectories(m_Dir, "Backup-*"));
            // Closes the shared ConfigDb instance so that later tests do not reuse it.
            ConfigDb.CloseInstance();
        }

        [Fact]
        public void UpdateRequiredWhenTheServedFileIsNewer()
        {
            m_Served.Serve("p/AnyCPU/f.zip", new byte[] { 1 }, DateTime.UtcNow.AddDays(-1));
            var item = new xUpdateDownload { ftpPath = "p/AnyCPU", fileName = "f.zip", dstPath = m_Dir };
            // No local f.zip exists yet, so an update is required.
            Assert.True(xUpdateHelper.UpdateRequired(item));
            // The local copy is written now, which is later than the served date of a day ago, so
            // no update is required.
            File.WriteAllBytes(Path.Combine(m_Dir, "f.zip"), new byte[] { 1 });
            Assert.False(xUpdateHelper.UpdateRequired(item));

            // Usually nothing listens on port 1 of the loopback address, so reading the served
            // date fails and UpdateRequired throws rather than returning false.
            WebDownload.oUrl = "http://127.0.0.1:1/";
            Assert.Contains("Unable to read last date/time", Assert.Throws<Exception>(() => xUpdateHelper.UpdateRequired(item)).Message);
        }

        [Fact]
        public void ExtractWritesTheEntriesAndRefusesABadZip()
        {
            // The entry has a subfolder, which tests that Extract creates sub under the target
            // folder.
            using (var zip = ZipFile.Open(Path.Combine(m_Dir, "good.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("sub/a.txt").Open()))
                w.Write("a");
            string to = Path.Combine(m_Dir, "out");
            Assert.True(xUpdateHelper.Extract(new xUpdateExtract { srcPath = m_Dir, fileName = "good.zip", dstPath = to }));
            Assert.Equal("a", File.ReadAllText(Path.Combine(to, "sub", "a.txt")));

            File.WriteAllText(Path.Combine(m_Dir, "bad.zip"), "no zip");
            // A text file is not a zip, so Extract returns false.
            Assert.False(xUpdateHelper.Extract(new xUpdateExtract { srcPath = m_Dir, fileName = "bad.zip", dstPath = to }));
            // The message reaches m_Log through the control set up in the constructor.
            Assert.Contains("Invalid or not supported Zip file", File.ReadAllText(m_Log));
        }
    }
}
