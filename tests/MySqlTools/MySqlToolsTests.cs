// Tests of the MySQL tools against MariaDB on loopback: the proxy 065 reads through, 065's clean-up
// (its form's Proceed, on an X display), 001's script run and its dump and restore.
// Unset settings default to the server the README and .ci/run start (127.0.0.1:3307, password "secret").
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BackUpMySqlDb;
using CleanPortalCollections;
using MySqlClient;
using Xunit;

namespace MySqlTools.Tests
{
    /// <summary>
    /// Checks the tools against a live database server, each test starting from a fresh load of the
    /// portal.sql data set through MySqlClientProxy. The static constructor runs once before any
    /// test. It fills in the environment settings left unset, links the command-line tools into one
    /// temporary folder and points the mysql client at a generated option file, so the tools under
    /// test find these values when they read them. Load, Samples and the CallBack recorder are
    /// shared by the tests, and result rows are compared as comma-joined sample ids.
    /// </summary>
    public class MySqlToolsTests
    {
        /// <summary>
        /// Runs once before the class is first used; it only fills in what the environment lacks,
        /// so values set outside the tests take precedence.
        /// </summary>
        static MySqlToolsTests()
        {
            Default("PORTAL_MYSQL", "Server=127.0.0.1;Port=3307;User ID=root;Password=secret");
            Default("BACKUP_DB_PASSWORD", "secret");
            // One tools folder, its path with a space: mysql, mysqldump and the rar stand-in the build
            // copies beside the tests.
            string tools = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "backup tools")).FullName;
            // ln -sf replaces links left by an earlier run. The folder path is quoted because it
            // holds a space, and WaitForExit makes sure the links exist before BACKUP_TOOLS_DIR is
            // set.
            Process.Start("ln", $"-sf /usr/bin/mysql /usr/bin/mysqldump {Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rar")} \"{tools}\"").WaitForExit();
            Default("BACKUP_TOOLS_DIR", tools);
            // The my.cnf written to MYSQL_HOME gives the mysql client a [client] host and port
            // whenever the caller has not chosen a home of its own.
            if (Environment.GetEnvironmentVariable("MYSQL_HOME") == null)
            {
                string home = Path.Combine(Path.GetTempPath(), "mysqltools-tests");
                Directory.CreateDirectory(home);
                File.WriteAllText(Path.Combine(home, "my.cnf"), "[client]\nhost=127.0.0.1\nport=3307\n");
                Environment.SetEnvironmentVariable("MYSQL_HOME", home);
            }
        }

        /// <summary>
        /// Lets values from the environment override the defaults given above.
        /// </summary>
        static void Default(string name_, string value_)
        {
            if (Environment.GetEnvironmentVariable(name_) == null)
                Environment.SetEnvironmentVariable(name_, value_);
        }

        /// <summary>
        /// A proxy on the data set of portal.sql, loaded afresh.
        /// </summary>
        static MySqlClientProxy Load()
        {
            var proxy = new MySqlClientProxy();
            // The whole script runs through Delete, which executes the statements it is given.
            // Every test therefore starts from the same rows, whatever an earlier test deleted or
            // dropped.
            proxy.Delete(File.ReadAllText("portal.sql"));
            return proxy;
        }

        static string Samples(MySqlClientProxy proxy_, string db_)
        {
            // Returns the sample ids of database db_ in order, joined by commas; for clinic_a
            // right after Load this gives A100,A101,A200,A300.
            return string.Join(",", proxy_.DtQuery($"SELECT sample_id FROM {db_}.sample ORDER BY sample_id").Rows.Cast<DataRow>().Select((r) => r["sample_id"]));
        }

        /// <summary>
        /// Records each error the backup reports and ignores the rest of its output, so tests can
        /// assert on Errors.
        /// </summary>
        class CallBack : IBackupCallBack
        {
            public List<string> Errors = new List<string>();
            public void OnError(string message) { Errors.Add(message); }
            public void OnDataReceived(string message, bool fVerbose) { }
        }

        [Fact]
        public void ProxyQueriesAndDeletes()
        {
            using (var proxy = Load())
            {
                Assert.Equal("A100,A101,A200,A300", Samples(proxy, "clinic_a"));
                // Delete returns the number of rows removed: the two samples of patient 1, which
                // are A100 and A101.
                Assert.Equal(2, proxy.Delete("DELETE FROM clinic_a.sample WHERE patient_id = 1"));
                Assert.Equal("A200,A300", Samples(proxy, "clinic_a"));
            }
        }

        [Fact]
        public void CleanUpDeletesTheOpenSamplesWithoutXLabOrder()
        {
            // The Xvfb object provides an X display for as long as the using block lasts.
            using (new DesktopUI.Tests.Xvfb())
            using (var proxy = Load())
            {
                // The form needs an X display; Proceed reads PORTAL_MYSQL and shows no message box on success.
                using (var form = new PortalCollectionsClean())
                    typeof(PortalCollectionsClean).GetMethod("btn_Proceed_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
                // clinic_a loses only A100, and clinic_b is left with B300 alone.
                Assert.Equal("A101,A200,A300", Samples(proxy, "clinic_a"));
                Assert.Equal("B300", Samples(proxy, "clinic_b"));
            }
        }

        [Fact]
        public async Task RunScriptDbRunsTheScriptIntoTheDatabase()
        {
            using (var proxy = Load())
            {
                // The INSERT names clients with no database prefix, so it lands in the database
                // that RunScriptDb is called with.
                string file = Path.GetTempFileName();
                File.WriteAllText(file, "INSERT INTO clients VALUES ('clinic_c');");
                var cb = new CallBack();
                Assert.True(await new BackUp(cb).RunScriptDb("portal", file));
                Assert.Empty(cb.Errors);
                // Four clients: the three that Load provides plus clinic_c.
                Assert.Equal(4, proxy.DtQuery("SELECT db_name FROM portal.clients").Rows.Count);

                // An unknown database makes RunScriptDb return false and pass the server's error
                // text to OnError; cb is reused, and its Errors list was empty before this call.
                Assert.False(await new BackUp(cb).RunScriptDb("no_such_db", file));
                Assert.Contains(cb.Errors, (e) => e.Contains("Unknown database 'no_such_db'"));
            }
        }

        [Fact]
        public async Task RestoreDbCompressedRestoresTheDumpOfDumpDbCompressed()
        {
            using (var proxy = Load())
            {
                // A fresh folder with a random name receives the dump, so the search below finds a
                // single archive.
                string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
                Assert.True(await new BackUp(new CallBack()).DumpDbCompressed("portal", folder));
                // Dropping portal means the restore must rebuild the database from the archive
                // alone.
                proxy.Delete("DROP DATABASE portal");
                // The archive's name is dated: portal_YYYYHHMM.rar.
                string archive = Directory.GetFiles(folder, "portal_*.rar").Single();
                Assert.True(await new BackUp(new CallBack()).RestoreDbCompressed("portal", archive));
                // Three clients, the count Load gives, so the restore brought back the dumped
                // rows.
                Assert.Equal(3, proxy.DtQuery("SELECT db_name FROM portal.clients").Rows.Count);

                // mysql refuses a wrong password: the restore reports it.
                string password = Environment.GetEnvironmentVariable("BACKUP_DB_PASSWORD");
                // The tools read BACKUP_DB_PASSWORD when they run, so the next restore logs in
                // with this value.
                Environment.SetEnvironmentVariable("BACKUP_DB_PASSWORD", "wrong");
                try
                {
                    Assert.False(await new BackUp(new CallBack()).RestoreDbCompressed("portal", archive));
                }
                finally
                {
                    // The finally restores the old value even when the assertion throws. The
                    // variable is process-wide, and the static constructor would not set it again.
                    Environment.SetEnvironmentVariable("BACKUP_DB_PASSWORD", password);
                }
            }
        }
    }
}
