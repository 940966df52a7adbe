/*
 * Control of the installed Windows services the desktop tools stop before they replace a program
 * (064 stops "prineTia"): only the calls they make. Mono has no service manager; there every
 * service counts as not installed.
 */
using System;
using System.ServiceProcess;

namespace prineTia.Framework
{
    public static class ServiceInstaller
    {
        static readonly TimeSpan m_StopTimeout = TimeSpan.FromSeconds(30);

        public static bool ServiceIsInstalled(string serviceName_)
        {
            using (var service = new ServiceController(serviceName_))
            {
                try
                {
                    var name = service.DisplayName;
                    return true;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
                catch (NotImplementedException)
                {
                    // Mono's ServiceController: no service manager.
                    return false;
                }
            }
        }

        /// <summary>
        /// Stops the service and waits until it has stopped (TimeoutException after 30 s).
        /// </summary>
        public static void StopService(string serviceName_)
        {
            using (var service = new ServiceController(serviceName_))
            {
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    return;
                }
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, m_StopTimeout);
            }
        }
    }
}
