/*
 * A worker thread that runs a procedure until its exit event is set: Stop sets the event,
 * WaitForExit joins the thread.
 */
using System;
using System.Threading;

namespace prineTia.Framework
{
    public class ThreadProcImpl
    {
        private readonly ManualResetEvent m_exitEvent = new ManualResetEvent(false);
        private Thread m_thread;

        public static ThreadProcImpl CreateThread(Action<ManualResetEvent> threadProc_)
        {
            return CreateThread(threadProc_.Method.Name, threadProc_);
        }

        public static ThreadProcImpl CreateThread(string name_, Action<ManualResetEvent> threadProc_)
        {
            var tpi = new ThreadProcImpl();
            tpi.m_thread = new Thread(() => threadProc_(tpi.m_exitEvent)) { Name = name_, IsBackground = true };
            tpi.m_thread.Start();
            return tpi;
        }

        public void Stop()
        {
            m_exitEvent.Set();
        }

        public bool WaitForExit(int timeoutMs_ = Timeout.Infinite)
        {
            return m_thread.Join(timeoutMs_);
        }
    }
}
