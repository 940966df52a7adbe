/*
 * Locates a SQLite database file and reads whole tables from it as typed rows. Open turns the
 * given path into an absolute one, checks that the file exists and stores it. Read depends on that
 * stored path, so it should only be called after Open has returned true. Each Read call opens and
 * disposes its own connection rather than keeping one open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;

namespace prineTia.Framework
{
    public class CustomDb
    {
        private   string m_dbPath;
        private   ILogger m_log;

        public CustomDb(ILogger log_)
        {
            m_log = log_;
        }

        public bool Open(string dbPath_)
        {
            string absolutePath = String.Empty;
            // A rooted path is used unchanged. A relative one such as "cfg.db" becomes the
            // machine-wide application data folder plus "TorsaLor\cfg.db".
            if (Path.IsPathRooted(dbPath_))
                absolutePath = dbPath_;
            else
            {
                absolutePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                                            "TorsaLor", dbPath_);
            }

            // On a missing file m_dbPath is left untouched, so it keeps any path set by an earlier
            // successful Open.
            if (!File.Exists(absolutePath))
            {
                m_log.Error("Custom database doesn't exist in " + absolutePath);
                return false;
            }
            else
            {
                m_log.Info("Found configuration database in " + absolutePath);
                m_dbPath = absolutePath;
                return true;
            }
        }

        public bool Read<T>(out IEnumerable<T> table_) where T : class, new()
        {
            table_ = null;
            try
            {
                using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
                {
                    table_ = db.Table<T>();
                    return true;
                }
            }
            catch (Exception e_)
            {
                // On failure, table_ stays null and the caller gets false, with the row type name
                // and path logged.
                m_log.Error("Unable to read table '{0}' from {1}. Exception: {2}",
                            typeof(T).Name, m_dbPath, e_.Message);
                return false;
            }
        }

    }
}
