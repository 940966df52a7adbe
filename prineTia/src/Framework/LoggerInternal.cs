/*
 * Writes text entries and hex dumps to log files. Each log directory gets its own file under the
 * common application data folder, unless Logger.Options.FixedLogFile names a single file for all
 * of them. All calls go through one singleton, which keeps one LogWriterContext per key in
 * m_writers. InitWriter creates a file on the first write for a key, and later writes reuse the
 * cached writer. Timers started by the constructor work on the same map: each minute RotateLogs
 * replaces files grown past m_MaxLogSize, and once a day DeleteStaleDirs removes old folders.
 * Writes and rotation share m_syncRoot, so a file is never swapped in the middle of an entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace prineTia.Framework
{
    internal class LoggerInternal
    {
        /// <summary>
        /// Created when the type is first used, and creating it starts both timers.
        /// </summary>
        internal static LoggerInternal instance = new LoggerInternal();

        /// <summary>
        /// Optional hook that receives each text entry in three calls: the prefix, the message,
        /// then a newline. It runs while m_syncRoot is held. Binary dumps do not raise it.
        /// </summary>
        internal Action <string> MessageLogged
        {
            get; set;
        }

        /// <summary>
        /// Picks the format string used by MakeDateTime. Default and Millis give the same full
        /// timestamp.
        /// </summary>
        private enum LogDateTimeFormat
        {
            Default = 0,
            D,
            DH,
            DHM,
            DHMS,
            H,
            HM,
            HMS,
            Millis
        }
        private Timer m_tmrRotateFiles = null;
        private Timer m_tmrDeleteStateDirs = null;
        private object m_syncRoot = new object();
        private ConcurrentDictionary<string, LogWriterContext> m_writers = new ConcurrentDictionary<string, LogWriterContext>();
        /// <summary>
        /// Number of bytes shown on each row of a hex dump.
        /// </summary>
        private const int group_size = 32;
        /// <summary>
        /// Byte limit, compared with the writer's stream position, above which RotateLogs starts a
        /// new file. At Int64.MaxValue no file is rotated until SetMaxLogSize lowers it.
        /// </summary>
        private long m_MaxLogSize = Int64.MaxValue;
        /// <summary>
        /// Age in days, measured from a folder's creation time, after which DeleteStaleDirs removes
        /// folders that hold no open log.
        /// </summary>
        private int m_MaxLogAge = Int32.MaxValue;

        private LoggerInternal()
        {
            // First rotation check runs one minute after construction, then every minute.
            m_tmrRotateFiles = new Timer(RotateLogs, null, 1000 * 60, 1000 * 60);
            // Stale-folder cleanup first runs one day after construction, then daily.
            m_tmrDeleteStateDirs = new Timer(DeleteStaleDirs, null, 1000 * 60 * 60 * 24, 1000 * 60 * 60 * 24);
        }

        public static void WriteEntry(LL level_, IProvideLoggerContext loggerCtx_, string msg_)
        {
            instance.Log(level_, loggerCtx_, msg_);
        }

        public static void WriteEntry(LL level_, IProvideLoggerContext loggerCtx_, string format_, params object[] args_)
        {
            instance.Log(level_, loggerCtx_, format_, args_);
        }

        public static void BinaryDump(LL level_, IProvideLoggerContext loggerCtx_, string message_, byte[] data_, int length_)
        {
            instance.Log(level_, loggerCtx_, message_, data_, length_);
        }

        public static void SetMaxLogSize(long value_)
        {
            instance.m_MaxLogSize = value_;
            // Applies the new limit at once instead of waiting for the next timer tick.
            instance.RotateLogs(null);
        }

        public static void SetMaxLogAge(int value_)
        {
            instance.m_MaxLogAge = value_;
            // Applies the new age at once instead of waiting up to a day.
            instance.DeleteStaleDirs(null);
        }

        /// <summary>
        /// Periodic routine, invoked by timer, to rotate log files.
        /// We rotate logs if log size exceeds a maximum in bytes.
        /// </summary>
        private void RotateLogs(object state_)
        {
            if (!string.IsNullOrEmpty(Logger.Options.FixedLogFile))
            {
                // Cannot rotate a fixed log
                return;
            }

            lock (m_syncRoot)
            {
                foreach (var kvp in m_writers)
                {
                    var crtWriter = kvp.Value.Writer;
                    // Every entry is flushed, so Position matches the bytes written to the file.
                    // With a limit of 1,000,000, a file at 1,000,200 bytes is rotated on the next
                    // tick.
                    if (crtWriter.BaseStream.Position >= m_MaxLogSize)
                    {
                        // The new context keeps the same base path and adds one to the ordinal, so
                        // base-0001.log continues as base-0002.log.
                        LogWriterContext ctx = new LogWriterContext()
                        {
                            FilePathBase = kvp.Value.FilePathBase,
                            Ordinal = kvp.Value.Ordinal + 1
                        };
                        string nextFilePath = MakeFilePathWithOrdinal(ctx);

                        // The old file names its successor and the new file names its predecessor,
                        // which links the files in both directions.
                        crtWriter.WriteLine("\r\nLog file limit reached.");
                        crtWriter.WriteLine("Continued with: " + nextFilePath);
                        crtWriter.Close();

                        ctx.Writer = File.CreateText(nextFilePath);
                        ctx.Writer.WriteLine("Previous log: " + MakeFilePathWithOrdinal(kvp.Value) + "\r\n");
                        // Replaces the entry only if it still holds the old context. Later writes
                        // then get the new writer from InitWriter.
                        m_writers.TryUpdate(kvp.Key, ctx, kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Periodic routine, invoked by timer, to delete all stale folders
        /// </summary>
        private void DeleteStaleDirs(object state_)
        {
            // Keys and active folders are copied while m_syncRoot is held, so the slow filesystem
            // scan below can run without holding the lock.
            HashSet<string> logDirsToCheck = new HashSet<string>();
            // Folders that hold a currently open log are never deleted. They are compared
            // case-insensitively with each candidate's full path.
            HashSet<string> activeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (m_syncRoot)
            {
                foreach (var kvp in m_writers)
                {
                    logDirsToCheck.Add(kvp.Key);
                    activeDirs.Add(Path.GetDirectoryName(kvp.Value.FilePathBase));
                }
            }

            // One reference time is used for every folder in this pass.
            DateTime dtNow = DateTime.Now;
            foreach (string logDir in logDirsToCheck)
            {
                // The subfolders of each logs folder are the daily folders that MakeDailyLogPath
                // creates.
                string appLogPath = MakeAppLogPath(logDir);
                DirectoryInfo di = new DirectoryInfo(appLogPath);
                if (!di.Exists)
                {
                    continue;
                }

                // Subfolders are checked and deleted in parallel. Each task only reads the shared
                // sets.
                Parallel.ForEach(
                    di.EnumerateDirectories("*", SearchOption.TopDirectoryOnly),
                    d =>
                    {
                        // With an age of 7, a folder created 7.5 days ago is deleted and one
                        // created 6.9 days ago is kept.
                        if (!activeDirs.Contains(d.FullName) && (dtNow - d.CreationTime).TotalDays > m_MaxLogAge)
                        {
                            try
                            {
                                d.Delete(true);
                            }
                            catch (Exception)
                            {
                                // Cannot delete. Ignore.
                            }
                        }
                    }
                    );
            }
        }

        /// <summary>
        /// Returns true when the entry must be dropped. Mandatory entries always pass. For other
        /// levels, a max level of 0 blocks everything, and any level above the max is blocked.
        /// </summary>
        private bool ProhibitLevel(LL level_, IProvideLoggerContext loggerCtx_)
        {
            LL maxLevel = GetMaxLevel(loggerCtx_);
            // To log a Message level 1, the max level has to be 1 or above.
            return (level_ != LL.Mandatory) && ((maxLevel == 0) || (level_ > maxLevel));
        }

        private LL GetMaxLevel(IProvideLoggerContext loggerCtx_)
        {
            return loggerCtx_.MaxLogLevel;
        }

        /// <summary>
        /// Sends the entry to MessageLogged, then writes it to the file, all under m_syncRoot so
        /// entries from different threads do not interleave.
        /// </summary>
        private void Log(LL level_, IProvideLoggerContext loggerCtx_, string msg_)
        {
            if (ProhibitLevel(level_, loggerCtx_))
            {
                return;
            }

            lock (m_syncRoot)
            {
                string prefix = MakeRowPrefix(level_, loggerCtx_.CallerName);
                MessageLogged?.Invoke(prefix);
                MessageLogged?.Invoke(msg_);
                MessageLogged?.Invoke(Environment.NewLine);

                var file = InitWriter(loggerCtx_);
                file.Write(prefix);
                file.WriteLine(msg_);
                // Flushing after each entry keeps the stream position up to date for RotateLogs
                // and leaves the file readable while the process runs.
                file.Flush();
            }
        }

        private void Log(LL level_, IProvideLoggerContext loggerCtx_, string format_, params object[] args_)
        {
            if (ProhibitLevel(level_, loggerCtx_))
            {
                return;
            }

            lock (m_syncRoot)
            {
                string prefix = MakeRowPrefix(level_, loggerCtx_.CallerName);

                // Formatting runs only after the level check, so dropped entries are never
                // formatted. A bad format string throws here, before anything is written.
                string msg = string.Format(format_, args_);

                MessageLogged?.Invoke(prefix);
                MessageLogged?.Invoke(msg);
                MessageLogged?.Invoke(Environment.NewLine);

                var file = InitWriter(loggerCtx_);
                file.Write(prefix);
                file.WriteLine(msg);
                file.Flush();
            }
        }

        /// <summary>
        /// Writes a header line with the prefix, the length in brackets and the message. Then each
        /// row shows group_size bytes as two-digit hex, a '|' and the same bytes raw, with a few
        /// control bytes replaced by Sanitize.
        /// </summary>
        private void Log(LL level_, IProvideLoggerContext loggerCtx_, string message_, byte[] data_, int length_)
        {
            if (ProhibitLevel(level_, loggerCtx_))
            {
                return;
            }

            lock (m_syncRoot)
            {
                var file = InitWriter(loggerCtx_);

                file.Write(MakeRowPrefix(level_, loggerCtx_.CallerName));
                file.Write("[{0}] ", length_);
                file.WriteLine(message_);

                // i is increased inside the loop, so i % group_size counts bytes already printed
                // and ends a row after every 32nd byte.
                for (int i = 0; i < length_;)
                {
                    file.Write("{0:X2} ", data_[i]);
                    i++;
                    if (i % group_size == 0)
                    {
                        file.Write("|");
                        // The StreamWriter must be flushed before raw bytes go to BaseStream, or
                        // its buffered hex text would land after them.
                        file.Flush();
                        for (int j = i - group_size; j < i; j++)
                        {
                            // Raw bytes skip the writer's encoding, so the character column shows
                            // the data byte for byte.
                            file.BaseStream.WriteByte(Sanitize((byte)data_[j]));
                        }

                        file.BaseStream.Flush();
                        file.WriteLine();
                    }
                }

                // Handles the last, partial row. For a length of 40, rem is 8, so (32 - 8) * 3 =
                // 72 spaces pad the hex column to full width before the '|'.
                int rem = length_ % group_size;
                if (rem > 0)
                {
                    string fillBlanks = new string(' ', (group_size - rem) * 3) + "|";
                    file.Write(fillBlanks);
                    file.Flush();

                    // The partial row's raw bytes are the last rem bytes, which are indices 32 to
                    // 39 in that example.
                    for (int j = length_ - rem; j < length_; j++)
                    {
                        file.BaseStream.WriteByte(Sanitize((byte)data_[j]));
                    }

                    file.BaseStream.Flush();
                    file.WriteLine();
                }

                // A blank line separates the dump from the next entry.
                file.WriteLine();
                file.Flush();
            }
        }

        /// <summary>
        /// Replaces bytes 0, 9, 10, 13 and 255 with '.' so the raw column cannot break or shift
        /// lines. All other bytes pass unchanged.
        /// </summary>
        private byte Sanitize(byte ch_)
        {
            switch (ch_)
            {
                case 0:
                case 9:
                case 10:
                case 13:
                case 255:
                    {
                        ch_ = (byte)'.';
                        break;
                    }
            }

            return ch_;
        }

        private string MakeRowPrefix(LL level_, string callerName_)
        {
            // Columns are the timestamp, the caller name left-aligned in 18 characters, the level
            // name left-aligned in 9, and the managed thread id right-aligned in 3, separated by
            // '|'. Longer values are not cut.
            return string.Format("{0}|{1,-18}|{2,-9}|{3,3}| ", MakeDateTime(LogDateTimeFormat.Millis), callerName_, level_.ToString(), Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Returns the cached writer for the fixed file, or for the context's LogDirectory, and
        /// creates the file on first use.
        /// </summary>
        private StreamWriter InitWriter(IProvideLoggerContext loggerCtx_)
        {
            LogWriterContext ctx;

            // Once the fixed file is open, every context shares its writer.
            if ((Logger.Options.FixedLogFile != null) && m_writers.TryGetValue(Logger.Options.FixedLogFile, out ctx))
            {
                return ctx.Writer;
            }

            if (m_writers.TryGetValue(loggerCtx_.LogDirectory, out ctx))
            {
                return ctx.Writer;
            }

            try
            {
                // Callers in this file already hold m_syncRoot. Monitor locks are reentrant, so
                // the same thread can take the lock again here.
                lock (m_syncRoot)
                {
                    ctx = new LogWriterContext() { Ordinal = 1 };
                    if (!string.IsNullOrEmpty(Logger.Options.FixedLogFile))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Logger.Options.FixedLogFile));
                        // FilePathBase is the fixed path without its extension. RotateLogs returns
                        // early when a fixed file is set, so rotation never uses it.
                        ctx.FilePathBase = Path.Combine(Path.GetDirectoryName(Logger.Options.FixedLogFile), Path.GetFileNameWithoutExtension(Logger.Options.FixedLogFile));
                        if (Logger.Options.CleanFixedLog)
                        {
                            // CleanFixedLog truncates the fixed file. Otherwise new entries are
                            // appended after a line of 150 '=' that marks the new session.
                            ctx.Writer = File.CreateText(Logger.Options.FixedLogFile);
                        }
                        else
                        {
                            ctx.Writer = File.AppendText(Logger.Options.FixedLogFile);
                            ctx.Writer.WriteLine($"\n{new string('=', 150)}");
                        }

                        m_writers.TryAdd(Logger.Options.FixedLogFile, ctx);
                    }
                    else
                    {
                        string s = MakeDailyLogPath(loggerCtx_.LogDirectory);
                        Directory.CreateDirectory(s);
                        // The base is <daily folder>\<LogDirectory>-yyMMdd-HHmmss, so the first
                        // file is that base followed by -0001.log.
                        ctx.FilePathBase = Path.Combine(s, loggerCtx_.LogDirectory + "-" + MakeDateTime(LogDateTimeFormat.DHMS));
                        string firstLogPath = MakeFilePathWithOrdinal(ctx);
                        ctx.Writer = File.CreateText(firstLogPath);

                        m_writers.TryAdd(loggerCtx_.LogDirectory, ctx);
                    }

                    return ctx.Writer;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private string MakeDateTime(LogDateTimeFormat fmt_)
        {
            // The full timestamp has five fractional-second digits, which is ten-microsecond
            // precision.
            string fmt = "yyMMdd-HHmmss-fffff";

            switch (fmt_)
            {
                case LogDateTimeFormat.Default:
                case LogDateTimeFormat.Millis:
                    {
                        fmt = "yyMMdd-HHmmss-fffff";
                        break;
                    }
                case LogDateTimeFormat.D:
                    {
                        fmt = "yyMMdd";
                        break;
                    }
                case LogDateTimeFormat.DH:
                    {
                        fmt = "yyMMdd-HH";
                        break;
                    }
                case LogDateTimeFormat.DHM:
                    {
                        fmt = "yyMMdd-HHmm";
                        break;
                    }
                case LogDateTimeFormat.DHMS:
                    {
                        fmt = "yyMMdd-HHmmss";
                        break;
                    }
                case LogDateTimeFormat.H:
                    {
                        fmt = "HH";
                        break;
                    }
                case LogDateTimeFormat.HM:
                    {
                        fmt = "HHmm";
                        break;
                    }
                case LogDateTimeFormat.HMS:
                    {
                        fmt = "HHmmss";
                        break;
                    }
                default:
                    {
                        // Reached only for a value outside the enum.
                        throw new Exception(string.Format("Unknown LogDateTimeFormat {0}", fmt_));
                    }
            }

            // Uses local time, so folder and file names follow the machine's clock and time zone.
            return DateTime.Now.ToString(fmt);
        }

        private string MakeBaseLogPath()
        {
            // Root folder for every log that is not the fixed file: a fixed subfolder of the
            // common application data folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor");
        }

        private string MakeAppLogPath(string logDir_)
        {
            return Path.Combine(MakeBaseLogPath(), logDir_, "logs");
        }

        private string MakeDailyLogPath(string logDir_)
        {
            // One folder per local day, named yyMMdd. A writer opened before midnight keeps
            // writing to its file in the previous day's folder.
            return Path.Combine(MakeAppLogPath(logDir_), MakeDateTime(LogDateTimeFormat.D));
        }

        private string MakeFilePathWithOrdinal(LogWriterContext ctx_)
        {
            // The ordinal is padded to four digits, so ordinal 12 gives base-0012.log.
            return string.Format("{0}-{1:D4}.log", ctx_.FilePathBase, ctx_.Ordinal);
        }
    }
}
