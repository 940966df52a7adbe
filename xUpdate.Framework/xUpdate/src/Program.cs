/*
 * xUpdate: the updater that 061 xLauncher downloads and starts as
 * xUpdate.exe /config="<folder>\Config.xml" /logfile="<log file>".
 * Returns what the launcher reads: 0 updated, 1 errors (see the log), 2 nothing to update,
 * 3 cancelled.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace xUpdate
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            UpdateForm form = new UpdateForm(Argument(args, "/config="), Argument(args, "/logfile="));
            Application.Run(form);
            return form.ExitCode;
        }

        static string Argument(string[] args_, string name_)
        {
            string arg = args_.FirstOrDefault(a => a.StartsWith(name_, StringComparison.OrdinalIgnoreCase));
            return arg == null ? string.Empty : arg.Substring(name_.Length).Trim('"');
        }
    }
}
