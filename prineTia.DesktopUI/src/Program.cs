/*
 * Starts the desktop configuration program (the module editor):
 * mono prineTia.DesktopUI.exe --db-path=<folder holding prineTia.db and xInstall.db>.
 */
using System;
using System.IO;
using System.Windows.Forms;
using prineTia.Framework;

namespace prineTia.DesktopUI
{
    static class Program
    {
        /// <summary>
        /// The prefix is compared after the argument is lowercased, so --DB-PATH= also matches,
        /// while the value after it keeps its case.
        /// </summary>
        const string DBPATH = "--db-path=";

        [STAThread]
        static int Main(string[] args_)
        {
            string dbDir = null;
            // When there are several --db-path= arguments, the last one wins.
            foreach (string arg in args_)
                if (arg.ToLower().StartsWith(DBPATH))
                    dbDir = arg.Substring(DBPATH.Length);
            if (string.IsNullOrEmpty(dbDir))
            {
                Console.Error.WriteLine("Usage: prineTia.DesktopUI.exe --db-path=<folder holding prineTia.db and xInstall.db>");
                return 2;
            }
            // A path that is not an existing folder is taken as a file path and its folder is
            // used, so --db-path=/data/prineTia.db opens /data.
            if (!Directory.Exists(dbDir))
                dbDir = Path.GetDirectoryName(dbDir);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ConfigDb db = ConfigDb.OpenInstance(Path.Combine(dbDir, "prineTia.db"));
            // dbHelper throws here when either database file is missing from dbDir.
            Application.Run(new ModuleList(db, new InstallDb(Path.Combine(dbDir, "xInstall.db")), new dbHelper(dbDir)));
            return 0;
        }
    }
}
