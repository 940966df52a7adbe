/*
 * Starts the log viewer: it turns on visual styles, then runs the main form on an STA thread and
 * passes the command-line arguments to it.
 */
using System;
using System.Windows.Forms;

namespace prineTia.ViewLogs
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args_)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ViewLogs(args_));
        }
    }
}
