/*
 * Runs the MySQL command-line tools through a shell to load a SQL script into a database, to dump
 * a database into a compressed archive, and to restore a database from that archive. Each public
 * method checks its arguments, builds one redirected or piped command line with quoted paths,
 * adapts it to the platform's shell, then starts it on a worker thread and waits for it to finish.
 * Output lines reach the callback under a lock. The shared success flag ends false on a nonzero
 * exit code, or, for script runs only, on any error-stream line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace BackUpMySqlDb
{
    public class BackUp
    {
        /// <summary>
        /// Each run reassigns this field and the success flag, so one instance can run only one
        /// command at a time.
        /// </summary>
        Process process;
        bool fVerbose;
        /// <summary>
        /// Serializes the handlers, because the output and error reader threads can call them at
        /// the same moment.
        /// </summary>
        readonly object rtbSyncRoot = new object();

        /// <summary>
        /// The callback receives every output line and error; fVerbose_ is passed along with each
        /// line and with the dump tool path.
        /// </summary>
        public BackUp(IBackupCallBack cb_, bool fVerbose_ = false)
        {
            cb = cb_;
            fVerbose = fVerbose_;
        }

        /// <summary>
        /// Feeds the script at filePath_ into the mysql client for database dbName_ through shell
        /// input redirection. Returns false on a rejected argument, an exception, a nonzero exit
        /// code or any error-stream line.
        /// </summary>
        public async Task<bool> RunScriptDb(string dbName_, string filePath_)
        {
            string mysqlapp;
            // Reset first, because the flag keeps its value from the previous run.
            fDumpedSuccessfully = true;
            try
            {
                // Checked before the command line is built, since both values are pasted into it;
                // a null value passes this check.
                if (!IsSafeArgument(dbName_) || !IsSafeArgument(filePath_))
                {
                    cb.OnError("Invalid database name or file path.");
                    return false;
                }

                string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                mysqlapp = ToolPath(@"mysql.exe");

                // Task.Run keeps the blocking start and wait off the caller's thread; exceptions
                // thrown inside reach the catch below through the await.
                await Task.Run(() =>
                {
                    process = new Process();
                    // Configure the process using the StartInfo properties.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.FileName = "cmd.exe";
                    process.EnableRaisingEvents = true;

                    // The password follows -p with no space, and the quoted script path after <
                    // becomes the client's standard input.
                    process.StartInfo.Arguments = " /c " + QuoteArgument(mysqlapp) + " -v -u root " + QuoteArgument(dbName_) + " -p" + DbPassword + " <" + QuoteArgument(filePath_);
                    // Must follow the Arguments assignment, because it rewrites that string and
                    // may switch the program to /bin/sh.
                    UseShellOfPlatform(process.StartInfo);
                    process.OutputDataReceived += new DataReceivedEventHandler(HandleDataReceived);
                    // Unlike the other two methods, error lines go to HandleErrorReceived here, so
                    // any stderr line fails the run even when the exit code is 0.
                    process.ErrorDataReceived += new DataReceivedEventHandler(HandleErrorReceived);
                    process.Start();
                    // Reading can begin only after Start, and both streams are drained
                    // asynchronously so that neither pipe fills up and blocks the tool.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        fDumpedSuccessfully = false;
                    // Removal works with new delegate instances, because delegates compare equal
                    // by target and method.
                    process.OutputDataReceived -= new DataReceivedEventHandler(HandleDataReceived);
                    process.ErrorDataReceived -= new DataReceivedEventHandler(HandleErrorReceived);
                });

                return fDumpedSuccessfully;
            }
            catch (Exception ex)
            {
                cb.OnError("Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Extracts the entry dbName_-dump.sql from the archive at filePath_ to standard output and
        /// pipes it into the mysql client. No database is named on the command line, so the dump's
        /// own statements select it, as dumps made with --databases contain them.
        /// </summary>
        public async Task<bool> RestoreDbCompressed(string dbName_, string filePath_)
        {
            fDumpedSuccessfully = true;
            try
            {
                if (!IsSafeArgument(dbName_) || !IsSafeArgument(filePath_))
                {
                    cb.OnError("Invalid database name or file path.");
                    return false;
                }

                await Task.Run(() =>
                {
                    process = new Process();
                    // Configure the process using the StartInfo properties.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.FileName = "cmd.exe";
                    process.EnableRaisingEvents = true;

                    process.StartInfo.Arguments = " /c " + QuoteArgument(ToolPath("rar.exe")) + " -inul p " + QuoteArgument(filePath_) + " " + QuoteArgument(dbName_ + "-dump.sql") + " | " + QuoteArgument(ToolPath("mysql.exe")) + " -v -u backupuser -p" + DbPassword;
                    UseShellOfPlatform(process.StartInfo);
                    process.OutputDataReceived += new DataReceivedEventHandler(HandleDataReceived);
                    // Error lines are treated as ordinary output here, so only the exit code
                    // decides success.
                    process.ErrorDataReceived += new DataReceivedEventHandler(HandleDataReceived);
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        fDumpedSuccessfully = false;
                    process.OutputDataReceived -= new DataReceivedEventHandler(HandleDataReceived);
                    process.ErrorDataReceived -= new DataReceivedEventHandler(HandleDataReceived);
                });

                return fDumpedSuccessfully;
            }
            catch (Exception ex)
            {
                cb.OnError("Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Dumps dbName_ with its routines and hex-encoded blobs and pipes the dump into the
        /// archive tool. Here filePath_ is a folder, unlike in the other two methods.
        /// </summary>
        public async Task<bool> DumpDbCompressed(string dbName_, string filePath_)
        {
            string mysqlapp;
            string rarPath;
            string fullPath;
            fDumpedSuccessfully = true;

            try
            {
                if (!IsSafeArgument(dbName_) || !IsSafeArgument(filePath_))
                {
                    cb.OnError("Invalid database name or file path.");
                    return false;
                }

                string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Example: folder D:\bk and database shop give D:\bk\shop, so the archive becomes
                // D:\bk\shop.rar.
                fullPath = Path.Combine(filePath_, dbName_);

                // The dump tool reads its password from MYSQL_PWD in the environment that the
                // child process inherits, so the password does not appear on this command line.
                Environment.SetEnvironmentVariable("MYSQL_PWD", DbPassword, EnvironmentVariableTarget.Process);

                mysqlapp = ToolPath(@"mysqldump.exe");
                rarPath = ToolPath(@"rar.exe");

                // Reports the dump tool's path before the run starts.
                cb.OnDataReceived(mysqlapp, fVerbose);

                await Task.Run(() =>
                {
                    process = new Process();
                    // Configure the process using the StartInfo properties.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.FileName = "cmd.exe";
                    process.EnableRaisingEvents = true;

                    // The -si value sets the entry name dbName_-dump.sql, which matches the name
                    // RestoreDbCompressed extracts.
                    process.StartInfo.Arguments = " /c " + QuoteArgument(mysqlapp) + " -v -u backupuser --routines --databases " + QuoteArgument(dbName_) + " --hex-blob" + " | " + QuoteArgument(rarPath) + " a " + QuoteArgument("-si" + dbName_ + "-dump.sql") + " -ag_YYYYHHMM" + " " + QuoteArgument(fullPath + ".rar");
                    UseShellOfPlatform(process.StartInfo);
                    process.OutputDataReceived += new DataReceivedEventHandler(HandleDataReceived);
                    process.ErrorDataReceived += new DataReceivedEventHandler(HandleDataReceived);
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        fDumpedSuccessfully = false;
                    process.OutputDataReceived -= new DataReceivedEventHandler(HandleDataReceived);
                    process.ErrorDataReceived -= new DataReceivedEventHandler(HandleDataReceived);
                });

                Environment.SetEnvironmentVariable("MYSQL_PWD", null, EnvironmentVariableTarget.Process);
                return fDumpedSuccessfully;
            }
            catch (Exception ex)
            {
                cb.OnError("Exception: " + ex.Message);
                return false;
            }
        }

        // The password of the MySQL users root and backupuser, from the environment variable
        // BACKUP_DB_PASSWORD; the tools find the server through their option files (MYSQL_HOME/my.cnf).
        static string DbPassword => Environment.GetEnvironmentVariable("BACKUP_DB_PASSWORD");

        // A tool's path: in the folder the environment variable BACKUP_TOOLS_DIR names, else beside
        // this assembly; off Windows without the .exe (mysql, mysqldump, rar).
        static string ToolPath(string exeName_)
        {
            // Example: with BACKUP_TOOLS_DIR unset on Linux, rar.exe becomes rar in the assembly's
            // folder.
            string folder = Environment.GetEnvironmentVariable("BACKUP_TOOLS_DIR");
            if (string.IsNullOrEmpty(folder))
                folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                exeName_ = Path.GetFileNameWithoutExtension(exeName_);
            return Path.Combine(folder, exeName_);
        }

        // On Windows, puts the "cmd.exe /c" command line in one more pair of quotes, which cmd takes
        // off, so that the quoted tool path it starts with stays whole; off Windows, runs the line
        // through /bin/sh instead (the line one argument, its backslashes and quotes escaped).
        static void UseShellOfPlatform(ProcessStartInfo startInfo_)
        {
            // Strips the leading " /c " that every caller writes, so Arguments must begin with
            // exactly that text.
            string commandLine = startInfo_.Arguments.Substring(" /c ".Length);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Example: /c "C:\t\mysql.exe" -v becomes /c ""C:\t\mysql.exe" -v".
                startInfo_.Arguments = " /c \"" + commandLine + "\"";
                return;
            }
            startInfo_.FileName = "/bin/sh";
            // Example: "/opt/t/mysql" -v becomes -c "\"/opt/t/mysql\" -v", which process start-up
            // splits back into a single argument for sh.
            startInfo_.Arguments = "-c \"" + commandLine.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// True for null, or for a value that contains none of the listed shell metacharacters,
        /// quotes or line breaks and does not start with a dash.
        /// </summary>
        static bool IsSafeArgument(string value_)
        {
            return value_ == null || (value_.IndexOfAny(new[] { '&', '|', '<', '>', '^', '"', '%', '\r', '\n' }) < 0 && !value_.StartsWith("-"));
        }

        static string QuoteArgument(string value_)
        {
            // Wraps the value without escaping it, so an embedded quote would end the quoting;
            // this relies on IsSafeArgument having rejected quotes. Example: my db becomes "my
            // db".
            return "\"" + value_ + "\"";
        }

        void HandleErrorReceived(object sender_, DataReceivedEventArgs args_)
        {
            lock (rtbSyncRoot)
            {
                var msg = args_.Data;
                // A null line marks the end of the stream, not an error.
                if (msg == null)
                    return;

                // Any error line marks the run as failed, whatever the exit code.
                fDumpedSuccessfully = false;
                cb.OnError(msg);
            }
        }

        void HandleDataReceived(object sender_, DataReceivedEventArgs args_)
        {
            lock (rtbSyncRoot)
            {
                var msg = args_.Data;
                if (msg == null)
                {
                    return;
                }

                // fVerbose is passed on unchanged; the callback decides what to show.
                cb.OnDataReceived(msg, fVerbose);
            }
        }

        private bool fDumpedSuccessfully = true;
        IBackupCallBack cb;
    }
}
