/*
 * Starts, stops, restarts and queries Windows services through ServiceController, and checks
 * whether a service is installed. The start, stop and restart paths first call IsInstalledService
 * and quietly return when the service is absent. They then issue the command and block until the
 * target status is reached or the timeout expires. Failures are rethrown as plain Exception
 * objects whose message carries the service name. Each method creates its own controller and
 * closes it in a finally block, so no state is shared between calls.
 */
using System;
using System.ServiceProcess;

namespace prineTia.DesktopUI
{
    public static class ServiceHandler
    {
        /// <summary>
        /// Blocks for up to timeoutMilliseconds waiting for the Running status.
        /// </summary>
        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            // A missing service is a silent no-op, not an error.
            if (!IsInstalledService(serviceName)) return;

            var service = new ServiceController(serviceName);
            try
            {
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                
                service.Start();
                // When the wait elapses, WaitForStatus throws
                // System.ServiceProcess.TimeoutException, which is caught below.
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                throw new Exception(serviceName + " Failed to start after " + timeoutMilliseconds + "Milliseconds");
            }
            catch (Exception ex)
            {
                // Any other failure is rewrapped, and only its message text is carried into the
                // new exception.
                throw new Exception(serviceName + " Exception " + ex.Message);
            }
            finally
            {
                // Releases the controller's handle whether or not an exception escaped.
                service.Close();
            }
        }

        /// <summary>
        /// Mirrors StartService, but waits for Stopped instead of Running.
        /// </summary>
        public static void StopService(string serviceName, int timeoutMilliseconds)
        {
            if (!IsInstalledService(serviceName)) return;

            var service = new ServiceController(serviceName);
            try
            {
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                throw new Exception(serviceName + " Failed to stop after " + timeoutMilliseconds + "Milliseconds");
            }
            catch (Exception ex)
            {
                throw new Exception(serviceName + " Exception " + ex.Message);
            }
            finally
            {
                service.Close();
            }
        }

        /// <summary>
        /// Runs stop and then start under one shared timeout budget. failedNotice records which
        /// phase was in progress, so a timeout message can name it.
        /// </summary>
        public static void RestartService(string serviceName, int timeoutMilliseconds)
        {
            string failedNotice = "Failed to Stop";
            if (!IsInstalledService(serviceName)) return;

            var service = new ServiceController(serviceName);
            try
            {
                int tickStart = Environment.TickCount;
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

              
                // Stop is skipped when the service is already stopped, because Stop on a stopped
                // service throws InvalidOperationException.
                if (service.Status != ServiceControllerStatus.Stopped)
                    service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                failedNotice = "Failed to start";

                int tickNow = Environment.TickCount;
                // The start phase gets whatever time the stop phase left. For example, with a
                // 30000 ms budget and a stop that took 12000 ms, start gets 18000 ms.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (tickNow- tickStart));

                failedNotice = "Failed to start";
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                // failedNotice still reads "Failed to Stop" if the stop wait timed out. Otherwise
                // it reads "Failed to start".
                throw new Exception(serviceName + failedNotice + timeoutMilliseconds + "Milliseconds");
            }
            catch (Exception ex)
            {
                throw new Exception(serviceName + " Exception " + ex.Message);
            }
            finally
            {
                service.Close();
            }
        }

        /// <summary>
        /// Unlike the other members, this one does no install check, so an exception from reading
        /// Status on an unknown service reaches the caller unwrapped.
        /// </summary>
        public static ServiceControllerStatus StatusService(string serviceName)
        {
            var service = new ServiceController(serviceName);
            try
            {
                return service.Status;
            }
            finally
            {
                service.Close();
            }
       }

        /// <summary>
        /// Probes for existence by reading DisplayName. Only InvalidOperationException maps to
        /// false; any other exception propagates.
        /// </summary>
        public static bool IsInstalledService(string serviceName)
        {
            bool rtn = false;
            ServiceController service = new ServiceController(serviceName);
            try
            {
                var _ = service.DisplayName;
                rtn = true;
            }
            catch (System.InvalidOperationException)
            {
            }
            finally
            {
                service.Close();
            }

            return rtn;
        }
    }
}
