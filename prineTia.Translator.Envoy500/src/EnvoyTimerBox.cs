/*
 * Registers four timers, one per eEnvoyTimer key, and each raises its own timeout event; only the
 * report-request period is configurable.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.Envoy500
{
    public class EnvoyTimerBox : prineTia.Framework.xTimerBox<eEnvoyTimer>
    {
        public int polling_period;

        public event EventHandler<EventArgs> ReportRequestTimeOut;
        public event EventHandler<EventArgs> Wait4AckTimeOut;
        public event EventHandler<EventArgs> Wait4ReportTimeOut;
        public event EventHandler<EventArgs> Wait4ResponseTimeOut;

        /// <summary>
        /// Passes polling_period and each event's current delegate by value, so set both before
        /// calling; handlers added afterwards are not passed.
        /// </summary>
        public void Init()
        {
            this.CreateTimer(eEnvoyTimer.ReportRequest, this.polling_period, this.ReportRequestTimeOut);
            this.CreateTimer(eEnvoyTimer.Wait4Ack, 5, this.Wait4AckTimeOut);
            this.CreateTimer(eEnvoyTimer.Wait4Report, 10, this.Wait4ReportTimeOut);
            this.CreateTimer(eEnvoyTimer.Wait4Response, 5, this.Wait4ResponseTimeOut);
        }

    }
}
