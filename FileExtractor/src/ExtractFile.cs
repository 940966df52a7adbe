/*
 * Unpacks a zip archive into a folder on a worker thread and reports progress through an optional
 * callback. It reads the archive and reports its entry count. A handler on the library's
 * extraction event then counts finished entries and signals completion. Before anything is
 * written, each entry's resolved path is checked against the target folder. The archive is
 * disposed whether extraction succeeds or throws.
 */
using AsyncTypes;
using System;
using System.IO;
using System.Threading.Tasks;

namespace FileExtractor
{
    public class ExtractFile
    {
        private DateTime m_LastPost = DateTime.MinValue;
        /// <summary>
        /// Shared with the progress handler and reset on each call, so one instance reports on one
        /// extraction at a time.
        /// </summary>
        private int totalFiles;
        private int filesExtracted;

        public async Task<bool> ExtractAsync(string from_, string saveTo_, Action<State, string, long, long> progress_)
        {
            Ionic.Zip.ZipFile zip = null;
            try
            {
                zip = Ionic.Zip.ZipFile.Read(from_);
                totalFiles = zip.Count;
                filesExtracted = 0;
                progress_?.Invoke(State.Progress, $"Files to Extract {totalFiles}", totalFiles, 0);

                //The event will be raised after "the item is extracted successfully.
                //ExtractEntry - Ionic.Zip.ZipProgressEventType
                //Extracting an entry that exists but is completely up to date as in, the file that exists
                //on disk is the same as the file being extracted.
                //see https://dotnetzip.codeplex.com/wikipage?title=DotNetZipLib-FAQ&referringTitle=Documentation#designquestion
                zip.ExtractProgress += (sender, args) =>
                {
                    if (args.EventType == Ionic.Zip.ZipProgressEventType.Extracting_AfterExtractAll)
                    {
                        progress_?.Invoke(State.Finish, $"Extract Complete", totalFiles, totalFiles);
                    }
                    else if (args.EventType == Ionic.Zip.ZipProgressEventType.Extracting_AfterExtractEntry)
                    {
                        filesExtracted++;
                        progress_?.Invoke(State.Pending, $"", totalFiles, filesExtracted);
                    }
                };

                EnsureEntriesInsideFolder(zip, saveTo_);
                // ExtractAll blocks, so it runs via Task.Run and the progress callbacks arrive on
                // that worker thread; existing files are overwritten.
                await Task.Run(() => zip.ExtractAll(saveTo_, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently));
                // Failures surface as exceptions rather than a false result.
                return true;
            }
            finally
            {
                zip?.Dispose();
            }
        }

        private static void EnsureEntriesInsideFolder(Ionic.Zip.ZipFile zip, string saveTo_)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(saveTo_) ? "." : saveTo_);
            // The trailing separator stops "/out" from prefix-matching "/outside/x".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            foreach (var entry in zip.Entries)
            {
                // For example, with base "/data/out/", the entry "../x.txt" resolves to
                // "/data/x.txt", fails the prefix test, and throws.
                string target = Path.GetFullPath(Path.Combine(baseDir, entry.FileName));
                if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException($"Archive entry '{entry.FileName}' lies outside the target folder.");
                }
            }
        }
    }
}
