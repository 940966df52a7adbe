/*
 * Declares the timer keys and a timer box whose Init registers one Query timer.
 */
using System;
using prineTia.Framework;


namespace prineTia.Translator.Pictus400
{
    public enum ePictusTimer
    {
        None,
        Query
    }
    public class quaritoPictus_TimerBox : xTimerBox<ePictusTimer>
    {
        public int timeout_Period;

        public event EventHandler<EventArgs> Wait4QueryResponse;


        public void Init()
        {
            // Set timeout_Period and subscribe to Wait4QueryResponse before calling Init, because
            // only their values at this call are passed.
            this.CreateTimer(ePictusTimer.Query, timeout_Period, Wait4QueryResponse);
        }
    }
}
