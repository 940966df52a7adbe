using System;
using prineTia.Framework;

namespace prineTia.Translator.Vidas30
{
    /// <summary>
    /// TimeBox built for Vidas30 class's TBox.
    /// </summary>
    public class tmpVidas30_TimerBox : xTimerBox<eVidasTimer>
    {
        public event EventHandler<EventArgs> Wait4AckTimeOut;

        public void Init()
        {
            // Creates the Wait4Ack timer with a value of 5 and wires it to Wait4AckTimeOut;
            // handlers must be attached before Init is called.
            CreateTimer(eVidasTimer.Wait4Ack, 5, Wait4AckTimeOut);
        }
    }
}
