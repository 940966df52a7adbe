/*
 * Stops Windows services and reports whether they are installed and in which state, through
 * ServiceController; reads and rewrites a service's command line (its ImagePath in the registry).
 * Mono has no service control manager (ServiceController throws NotImplementedException): there
 * a service counts as installed when its registry key has an ImagePath, and an installed service as
 * stopped (StopService returns); one not installed is not found and StopService throws.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace prineTia.Framework
{
    public static class ServiceInstaller
    {
        const string c_ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        const string c_DbPathFlag = "--db-path=";
        static readonly TimeSpan s_StopTimeout = TimeSpan.FromSeconds(30);

        public static bool ServiceIsInstalled(string serviceName_)
        {
            try
            {
                return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, serviceName_, StringComparison.OrdinalIgnoreCase));
            }
            catch (NotImplementedException)
            {
                return ServiceInfo(serviceName_).exepath != null;
            }
        }

        public static ServiceState GetServiceStatus(string serviceName_)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName_))
                {
                    // ServiceControllerStatus has the Windows numbers ServiceState keeps.
                    return (ServiceState)(int)sc.Status;
                }
            }
            catch (InvalidOperationException)
            {
                return ServiceState.NotFound;
            }
            catch (NotImplementedException)
            {
                return ServiceIsInstalled(serviceName_) ? ServiceState.Stopped : ServiceState.NotFound;
            }
        }

        /// <summary>
        /// Waits until the service has stopped; throws when it is not installed or does not stop in time.
        /// </summary>
        public static void StopService(string serviceName_)
        {
            using (ServiceController sc = new ServiceController(serviceName_))
            {
                try
                {
                    if (sc.Status == ServiceControllerStatus.Stopped)
                        return;
                }
                catch (NotImplementedException) when (ServiceIsInstalled(serviceName_))
                {
                    return;
                }
                if (sc.Status != ServiceControllerStatus.StopPending)
                    sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, s_StopTimeout);
            }
        }

        /// <summary>
        /// The folder of the service's program and its --db-path= value; both null when the service
        /// is not installed.
        /// </summary>
        public static APService ServiceInfo(string serviceName_)
        {
            APService info = new APService();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(c_ServicesKey + serviceName_))
            {
                string command = key?.GetValue("ImagePath") as string;
                if (string.IsNullOrEmpty(command))
                    return info;
                info.exepath = Path.GetDirectoryName(FirstArgument(command));
                int at = command.IndexOf(c_DbPathFlag, StringComparison.OrdinalIgnoreCase);
                if (at >= 0)
                    info.dbpath = FirstArgument(command.Substring(at + c_DbPathFlag.Length));
            }
            return info;
        }

        /// <summary>
        /// Sets the service's command line to the program exe_ with flag_ and the database path db_.
        /// </summary>
        public static void UpdateServiceDbPath(string serviceName_, string exe_, string db_, string flag_)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(c_ServicesKey + serviceName_, true))
            {
                if (key == null)
                    throw new InvalidOperationException("Service " + serviceName_ + " is not installed");
                key.SetValue("ImagePath", "\"" + exe_ + "\" " + flag_ + "\"" + db_ + "\"", RegistryValueKind.ExpandString);
            }
        }

        // The leading quoted text, or the text up to the first blank.
        static string FirstArgument(string text_)
        {
            if (text_.StartsWith("\""))
            {
                int end = text_.IndexOf('"', 1);
                return end < 0 ? text_.Substring(1) : text_.Substring(1, end - 1);
            }
            int blank = text_.IndexOf(' ');
            return blank < 0 ? text_ : text_.Substring(0, blank);
        }
    }
}
