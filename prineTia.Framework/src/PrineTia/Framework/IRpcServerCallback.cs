/*
 * Handles one incoming RPC wire message and returns the reply message.
 */
namespace prineTia.Framework
{
    public interface IRpcServerCallback
    {
        xWireMessageBase OnMessage(xWireMessageBase xwm_);
    }
}
