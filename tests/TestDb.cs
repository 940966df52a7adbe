// Test helper: a prineTia.db made from the shipped schema in a fresh folder, opened as ConfigDb.
using System;
using System.IO;
using prineTia.Framework;
using SQLite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace prineTia.Tests
{
    public static class TestDb
    {
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "prineTia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Creates prineTia.db from prineTia.sql plus the given statements, and opens it as the ConfigDb instance.
        /// </summary>
        public static ConfigDb Open(params string[] sql_)
        {
            string path = Create(sql_);
            ConfigDb.CloseInstance();
            return ConfigDb.OpenInstance(path);
        }

        /// <summary>
        /// Creates prineTia.db from prineTia.sql plus the given statements in a fresh folder; returns its path.
        /// </summary>
        public static string Create(params string[] sql_)
        {
            string path = Path.Combine(NewDir(), "prineTia.db");
            using (var db = new SQLiteConnection(path, true))
                Exec(db, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prineTia.sql")) + ";" + string.Join(";", sql_));
            return path;
        }

        /// <summary>
        /// Executes an SQL script: its lines starting with -- are dropped, the rest is split on ';'.
        /// </summary>
        public static void Exec(SQLiteConnection db_, string text_)
        {
            text_ = System.Text.RegularExpressions.Regex.Replace(text_, "^--.*$", "", System.Text.RegularExpressions.RegexOptions.Multiline);
            foreach (string stmt in text_.Split(';'))
                if (stmt.Trim().Length > 0)
                    db_.Execute(stmt);
        }
    }
}
