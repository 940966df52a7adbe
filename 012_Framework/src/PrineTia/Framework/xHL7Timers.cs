/*
 * The acknowledgement timer of an HL7 link: when it runs out it calls OnAckTimeout on the callback.
 * No caller starts it yet, so the timeout given to Initialize is not kept.
 */
using System.Threading;

namespace prineTia.Framework
{
    public class xHL7Timers
    {
        Timer m_AckTimer;

        public void Initialize(int ackTimeoutSec_, IHl7CallBack cb_)
        {
            m_AckTimer = new Timer((state_) => cb_.OnAckTimeout(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void stopTimer()
        {
            m_AckTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void distroyTimer()
        {
            m_AckTimer?.Dispose();
            m_AckTimer = null;
        }
    }
}
