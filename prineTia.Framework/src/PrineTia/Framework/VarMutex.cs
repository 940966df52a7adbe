using System;
using System.Threading;

namespace prineTia.Framework
{
    /// <summary>
    /// VarMutex
    /// Wrap a Variable in a Mutex using a generic
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class VarMutex<T>
    {
        /// <summary>
        /// Instantiator
        /// </summary>
        public VarMutex()
        {
            m_variable = default(T);
        }

        /// <summary>
        /// Value
        /// </summary>
        public T Value
        {
            get
            {
                lock (m_SyncRoot)
                {
                    return m_variable;
                }
            }
            set
            {
                lock (m_SyncRoot)
                {
                    m_variable = value;
                }
            }
        }

        private T m_variable;
        private Object m_SyncRoot = new Object();
    }
}
