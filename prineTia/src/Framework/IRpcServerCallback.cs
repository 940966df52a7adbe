/*
 * Callback contract that takes one wire message and returns a wire message as its reply.
 */
namespace prineTia.Framework
{
    public interface IRpcServerCallback
    {
        xWireMessageBase OnMessage(xWireMessageBase xwm_);
    }
}
