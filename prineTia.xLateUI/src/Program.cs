/*
 * Starts the route log viewer: mono prineTia.xLateUI.exe --db-path=<folder holding prineTia.db>.
 * Opens the configuration database through dbHelper and shows xLate_ViewLog in a window.
 */
using System;
using System.IO;
using System.Windows.Forms;
using prineTia.DesktopUI;

namespace prineTia.xLateUI
{
    static class Program
    {
        const string DBPATH = "--db-path=";

        [STAThread]
        static int Main(string[] args_)
        {
            string dbPath = null;
            // The prefix test ignores case, but the value keeps its case, and a later --db-path
            // argument replaces an earlier one.
            foreach (string arg in args_)
                if (arg.ToLower().StartsWith(DBPATH))
                    dbPath = arg.Substring(DBPATH.Length);
            // With no usable path, the usage line goes to stderr and the process exits with code 2
            // before any window opens.
            if (string.IsNullOrEmpty(dbPath))
            {
                Console.Error.WriteLine("Usage: prineTia.xLateUI.exe --db-path=<folder holding prineTia.db>");
                return 2;
            }
            // A folder gets prineTia.db appended; any other value is used as the database file
            // path as given.
            if (Directory.Exists(dbPath))
                dbPath = Path.Combine(dbPath, "prineTia.db");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var view = new xLate_ViewLog(new dbHelper(dbPath));
            var form = new Form { Text = view.Text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            form.Controls.Add(view);
            Application.Run(form);
            return 0;
        }
    }
}
