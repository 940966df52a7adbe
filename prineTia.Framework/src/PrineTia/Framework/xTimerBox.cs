/*
 * Keeps one-shot timers keyed by an enum id; each raises its event through FireEvent when it
 * elapses. Timers are created stopped. StartTimer arms a timer for its stored timeout, and calling
 * it again restarts the countdown. StopTimer disarms it, and both go through ChangeTimer. Destroy
 * stops and disposes every timer and clears the map, after which Start and Stop throw for any id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;


namespace prineTia.Framework
{
    public class xTimerBox<TEnum> : IEventSource
    {
        protected void CreateTimer(TEnum timerId_, int timeoutInSeconds_, EventHandler<EventArgs> targetEvent_)
        {
            var timer = new System.Threading.Timer((code) => { this.FireEvent(targetEvent_, EventArgs.Empty);  },
                null, Timeout.Infinite, Timeout.Infinite);
            // Seconds are stored as milliseconds, so 30 becomes 30000. Adding the same id twice
            // throws from Dictionary.Add.
            m_TimerMap.Add(timerId_, Tuple.Create(timer, timeoutInSeconds_ * 1000));
        }

        protected void ChangeTimer(TEnum timer_, bool fStart_)
        {
            Tuple<System.Threading.Timer,int> timerTuple = null;
            if(!m_TimerMap.TryGetValue(timer_, out timerTuple))
            {
                throw new Exception("Timer '" + timer_.ToString() + "' does not exist");
            }
            timerTuple.Item1.Change(fStart_ ? timerTuple.Item2 : Timeout.Infinite, Timeout.Infinite);
        }

        public void Destroy()
        {
            foreach(var t in m_TimerMap.Values)
            {
                t.Item1.Change(Timeout.Infinite, Timeout.Infinite);
                t.Item1.Dispose();
            }

            m_TimerMap.Clear();
        }

        public void StartTimer(TEnum timer_)
        {
            this.ChangeTimer(timer_, true);
        }

        public void StopTimer(TEnum timer_)
        {
            this.ChangeTimer(timer_, false);
        }

        private Dictionary<TEnum, Tuple<System.Threading.Timer,int>> m_TimerMap = new Dictionary<TEnum, Tuple<System.Threading.Timer, int>> ();
    }
}
