/*
 * Gives a message handler its own thread-safe BlockingCollection queue, a ManualResetEvent to
 * signal exit, and the parent's log. Because it also extends the client interface, handlers can
 * nest and post upward to their parents. A ManualResetEvent stays set until reset, so every
 * waiting thread sees the exit signal.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace prineTia.Framework
{
    public interface xIMessageQueHandler : xIMessageQueClient
    {
        BlockingCollection<xmIMessage>   MsgQue     { get; }
        ManualResetEvent            ExitEvent  { get; }
        ILogger                     Log        { get; }   // The parent log 
        void Post (xmIMessage xm_);
        void ReceiveMessage(xmIMessage xm_);
    }
}
