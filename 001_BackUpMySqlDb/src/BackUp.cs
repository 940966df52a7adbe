using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace BackUpMySqlDb
{
    public class BackUp
    {
        Process process;
        bool fVerbose;
        readonly object rtbSyncRoot = new object();

        public BackUp(IBackupCallBack cb_, bool fVerbose_ = false)
        {
            cb = cb_;
            fVerbose = fVerbose_;
        }

        public async Task<bool> RunScriptDb(string dbName_, string filePath_)
        {
            string mysqlapp;
            fDumpedSuccessfully = true;
            try
            {
                if (!IsSafeArgument(dbName_) || !IsSafeArgument(filePath_))
                {
                    cb.OnError("Invalid database name or file path.");
                    return false;
                }

                string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                mysqlapp = Path.Combine(exePath, @"mysql.exe");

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

                    process.StartInfo.Arguments = " /c " + mysqlapp + " -v -u root " + QuoteArgument(dbName_) + " -pYOUR_DB_PASSWORD <" + QuoteArgument(filePath_);
                    process.OutputDataReceived += new DataReceivedEventHandler(HandleDataReceived);
                    process.ErrorDataReceived += new DataReceivedEventHandler(HandleErrorReceived);
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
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

        public async Task<bool> RestoreDbCompressed(string dbName_, string filePath_)
        {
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

                    process.StartInfo.Arguments = " /c rar -inul p " + QuoteArgument(filePath_) + " bigdb.sql | MySql.exe -v -u backupuser -pYOUR_DB_PASSWORD <" + QuoteArgument(filePath_);
                    process.OutputDataReceived += new DataReceivedEventHandler(HandleDataReceived);
                    process.ErrorDataReceived += new DataReceivedEventHandler(HandleDataReceived);
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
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

        public async Task<bool> DumpDbCompressed(string dbName_, string filePath_)
        {
            string mysqlapp;
            string rarPath;
            string fullPath;

            try
            {
                if (!IsSafeArgument(dbName_) || !IsSafeArgument(filePath_))
                {
                    cb.OnError("Invalid database name or file path.");
                    return false;
                }

                string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                fullPath = Path.Combine(filePath_, dbName_);

                Environment.SetEnvironmentVariable("MYSQL_PWD", "YOUR_DB_PASSWORD", EnvironmentVariableTarget.Process);

                mysqlapp = Path.Combine(exePath, @"mysqldump.exe");
                rarPath = Path.Combine(exePath, @"rar.exe");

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

                    process.StartInfo.Arguments = " /c " + mysqlapp + " -v -u backupuser --routines --databases " + QuoteArgument(dbName_) + " --hex-blob" + " | " + rarPath + " a " + QuoteArgument("-si" + dbName_ + "-dump.sql") + " -ag_YYYYHHMM" + " " + QuoteArgument(fullPath + ".rar");
                    process.OutputDataReceived += new DataReceivedEventHandler(HandleDataReceived);
                    process.ErrorDataReceived += new DataReceivedEventHandler(HandleDataReceived);
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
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

        static bool IsSafeArgument(string value_)
        {
            return value_ == null || (value_.IndexOfAny(new[] { '&', '|', '<', '>', '^', '"', '%', '\r', '\n' }) < 0 && !value_.StartsWith("-"));
        }

        static string QuoteArgument(string value_)
        {
            return "\"" + value_ + "\"";
        }

        void HandleErrorReceived(object sender_, DataReceivedEventArgs args_)
        {
            lock (rtbSyncRoot)
            {
                var msg = args_.Data;
                if (msg == null)
                    return;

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

                cb.OnDataReceived(msg, fVerbose);
            }
        }

        private bool fDumpedSuccessfully = true;
        IBackupCallBack cb;
    }
}
