/*
 * Helpers over the list of fax devices, which treat a device as in use while its context is set.
 * AcquireDevice walks the list in order and returns the first device fit for a new outgoing fax.
 * GetBusyNumbers reads the phone numbers from the set contexts, and CancelAllFaxes stops the fax
 * on every device. Callers must set and clear FaxDevice.context around each send for these results
 * to hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DataTech.FaxManJr;

using prineTia.Framework;

namespace prineTia.Connector.ClientFax.FaxManJrProxy
{
    internal static class Extensions
    {
        public static bool IsEmpty(
            this List<FaxDevice> fds_)
        {
            // A null list throws here rather than counting as empty.
            return fds_.Count <= 0;
        }

        /// <summary>
        /// The first match in list order wins; returns null when no device qualifies, including for
        /// an empty list.
        /// </summary>
        public static FaxDevice AcquireDevice(
            this List<FaxDevice> fds_,
            ILogger log_)
        {
            foreach (
                FaxDevice fd
                    in fds_)
            {
                if (fd.faxing == null)
                {
                    // A device without a Faxing object is only logged and skipped, never returned.
                    log_.Debug("WARN: fd.faxing = null");
                }
                else
                {
                    if (fd.context == null &&
                        (fd.faxing.DeviceStatus == DeviceStatuses.Dialing ||
                        fd.faxing.DeviceStatus == DeviceStatuses.Sending))
                    {
                        log_.Debug3(
                            string.Format(
                                "CanSendNow(): Canceling receive mode on {0}",
                                fd.faxing.Modem.Port));

                        // A device that is dialing or sending without a fax of ours has that call
                        // cancelled and is handed out at once, before later devices are checked.
                        fd.faxing.CancelFax();

                        return fd;
                    }

                    if (fd.faxing.DeviceStatus == DeviceStatuses.Receiving)
                    {
                        log_.Debug3(
                            "CanSendNow(): Device busy");
                    }
                    else if (fd.faxing.DeviceStatus == DeviceStatuses.Idle &&
                        fd.context == null)
                    {
                        return fd;
                    }
                }
            }

            return null;
        }

        public static List<string> GetBusyNumbers(
            this List<FaxDevice> fds_)
        {
            List<string> run = new List<string>();

            foreach (
                FaxDevice fd
                    in fds_)
            {
                // Only devices holding a context count; duplicate numbers are kept, and no busy
                // device yields an empty list.
                if (fd.context != null)
                {
                    run.Add(fd.context.phone_number);
                }
            }

            return run;
        }

        public static void CancelAllFaxes(
            this List<FaxDevice> fds_,
            ILogger log_)
        {
            fds_.ForEach(
                itm =>
                {
                    if (itm.faxing == null)
                        return;

                    // Each cancel is caught on its own, so a failing modem is logged and the rest
                    // are still cancelled.
                    try
                    {
                        itm.faxing.CancelFax();
                    }
                    catch (Exception ex)
                    {
                        log_.Error(
                            string.Format(
                                "CancelFax failed for modem on port {0}: {1}",
                                itm.faxing.Modem.Port,
                                ex.Message));
                    }
                });
        }
    }
}
