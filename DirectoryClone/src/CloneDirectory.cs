/*
 * Copies a directory tree into a destination, creating folders as needed and overwriting existing
 * files, and reports progress through a callback. The outermost call resets the static counters
 * and counts every source file up front. It then clones each subdirectory by a recursive call that
 * shares those counters, with a static depth counter telling the levels apart, so only the
 * outermost call reports the total and the final Done. An exception is reported as Error and makes
 * that call return false.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DirectoryClone
{
    public class CloneDirectory
    {
        /// <summary>
        /// Shared by the outermost call and all its recursive calls; set once at depth zero from
        /// TotalFileCount.
        /// </summary>
        static int m_totalCount = 0;
        static int m_filesProcessed = 0;
        /// <summary>
        /// Zero only in the outermost call; raised around each recursive call so nested calls skip
        /// the reset, the count and the Done report.
        /// </summary>
        static int m_depth = 0;

        public async static Task<bool> CloneDirAsync(string SourceDir, string DestDir, Action<xLab.Enums.State, string, long, long> progress_)
        {
            if (m_depth == 0)
            {
                m_filesProcessed = 0;
                m_totalCount = 0;
            }
            try
            {
                if (!Directory.Exists(DestDir))
                {
                    Directory.CreateDirectory(DestDir);
                }
                if (m_depth == 0)
                {
                    m_totalCount = TotalFileCount(SourceDir);
                    progress_?.Invoke(xLab.Enums.State.InProgress, $"Total Files to copy {m_totalCount}", m_totalCount, 0);
                }
            }
            catch(Exception e)
            {
                progress_?.Invoke(xLab.Enums.State.Error, e.Message, 0, 0);
                return false;
            }

            try
            {
                foreach (string sourceSubDir in Directory.GetDirectories(SourceDir))
                {
                    var destSubDir = Path.GetFileName(sourceSubDir);
                    if (!Directory.Exists(Path.Combine(DestDir, destSubDir)))
                    {
                        Directory.CreateDirectory(Path.Combine(DestDir, destSubDir));
                    }

                    m_depth++;
                    // Blocks on the recursive call; a false result stops the clone before this
                    // directory's own files are copied.
                    var cloned = CloneDirAsync(sourceSubDir, Path.Combine(DestDir, destSubDir), progress_).Result;
                    m_depth--;
                    if(!cloned)
                    {
                        return false;
                    }
                }

                foreach (string sourceFilePath in Directory.GetFiles(SourceDir))
                {
                    if (!Directory.Exists(DestDir))
                    {
                        Directory.CreateDirectory(DestDir);
                    }
                    File.Copy(sourceFilePath, Path.Combine(DestDir, Path.GetFileName(sourceFilePath)), true);
                    m_filesProcessed++;
                    // Reports the running count: the second copied file of six gives total 6 and
                    // processed 2.
                    progress_?.Invoke(xLab.Enums.State.Completed, $"{sourceFilePath} copied", m_totalCount, m_filesProcessed);
                }
            }
            catch(Exception e)
            {
                progress_?.Invoke(xLab.Enums.State.Error, e.Message, m_totalCount, m_totalCount);
                return false;
            }
            if (m_depth == 0)
            {
                progress_?.Invoke(xLab.Enums.State.Done, "Completed", m_totalCount, m_filesProcessed);
            }
            return true;
        }

        private static int TotalFileCount(string path)
        {
            var count = 0;
            
            // Top-level files plus each subdirectory's recursive count, so 3 root files and a
            // subfolder holding 2 files plus 1 nested file give 6.
            count += Directory.GetFiles(path).Length;
            foreach (var dic in Directory.EnumerateDirectories(path))
            {
                count += GetFileCount(dic);
            }

            return count;
        }

        private static int GetFileCount(string directory)
            => Directory.EnumerateFiles(directory ?? "", "*.*", SearchOption.AllDirectories)
                .Select(file => file)
                .Count();
    }
}
