/*
 * Wraps a typed timer box whose Init registers the Download timer with timeout_Period and the
 * Wait4NakResponse handlers attached at that moment.
 */
using prineTia.Framework;
using System;

namespace prineTia.Translator.Shimadzu
{
    public class quaritoShimadzu_TimerBox : xTimerBox<eShimadzuTimer>
    {
        public int timeout_Period = 0;

        public event EventHandler<EventArgs> Wait4NakResponse;

        public void Init()
        {
            CreateTimer(eShimadzuTimer.Download, timeout_Period, Wait4NakResponse);
        }
    }
}
