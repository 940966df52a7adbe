/*
 * The ZipStorer calls the updater makes (Open, ReadCentralDir, ExtractFile, Close), over
 * System.IO.Compression. Open throws InvalidDataException when the file is no zip archive.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace xUpdate.Framework
{
    public class ZipStorer
    {
        public class ZipFileEntry
        {
            internal ZipArchiveEntry m_Entry;
            public string FilenameInZip { get { return m_Entry.FullName; } }
        }

        private ZipArchive m_Archive;

        public static ZipStorer Open(string filename_, FileAccess access_)
        {
            return new ZipStorer { m_Archive = ZipFile.Open(filename_, access_ == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update) };
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            return m_Archive.Entries.Select(e => new ZipFileEntry { m_Entry = e }).ToList();
        }

        /// <summary>
        /// Writes the entry to filename_, over a file already there.
        /// </summary>
        public bool ExtractFile(ZipFileEntry entry_, string filename_)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filename_));
            entry_.m_Entry.ExtractToFile(filename_, true);
            return true;
        }

        public void Close()
        {
            m_Archive.Dispose();
        }
    }
}
