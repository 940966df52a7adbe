/*
 * Names which link timer is running, or None if none.
 */
namespace prineTia.Framework
{
    public enum eAstmTimer
    {
        None,
        EnqOut,
        ReceiverBusy,
        EnqContention,
        FrameOut,
        Interrupt,
        ReceiveNextFrame
    }
}
