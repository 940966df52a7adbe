/*
 * The timers of the E1381 link, each raising its event when it runs out: 15 s for the reply to an
 * ENQ or a frame, 30 s for the next frame of a message coming in, 10 s before a new try after a
 * busy NAK, 20 s after an ENQ contention, 15 s after the receiver's interrupt.
 */
using System;

namespace prineTia.Framework;

public class xAstmTimerBox : xTimerBox<eAstmTimer>
{
    public event EventHandler<EventArgs> EnqOutTimeout;
    public event EventHandler<EventArgs> ReceiverBusyTimeout;
    public event EventHandler<EventArgs> EnqContentionTimeout;
    public event EventHandler<EventArgs> FrameOutTimeout;
    public event EventHandler<EventArgs> InterruptTimeout;
    public event EventHandler<EventArgs> ReceiveNextFrameTimeout;

    /// <summary>
    /// Creates the timers, stopped. Each takes the handlers subscribed to its event at this point.
    /// </summary>
    public void Init()
    {
        CreateTimer(eAstmTimer.EnqOut, 15, EnqOutTimeout);
        CreateTimer(eAstmTimer.ReceiverBusy, 10, ReceiverBusyTimeout);
        CreateTimer(eAstmTimer.EnqContention, 20, EnqContentionTimeout);
        CreateTimer(eAstmTimer.FrameOut, 15, FrameOutTimeout);
        CreateTimer(eAstmTimer.Interrupt, 15, InterruptTimeout);
        CreateTimer(eAstmTimer.ReceiveNextFrame, 30, ReceiveNextFrameTimeout);
    }
}
