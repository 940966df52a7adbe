/*
 * The acknowledgement timer of an HL7 link: started when a message goes out, it calls OnAckTimeout
 * on the callback once the timeout given to Initialize has passed without stopTimer.
 */
using System.Threading;

namespace prineTia.Framework
{
    public class xHL7Timers
    {
        Timer m_AckTimer;
        int m_AckTimeoutSec;

        public void Initialize(int ackTimeoutSec_, IHl7CallBack cb_)
        {
            m_AckTimeoutSec = ackTimeoutSec_;
            m_AckTimer = new Timer((state_) => cb_.OnAckTimeout(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void startTimer()
        {
            m_AckTimer?.Change(m_AckTimeoutSec * 1000, Timeout.Infinite);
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
