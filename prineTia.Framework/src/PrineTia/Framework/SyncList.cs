/*
 * A list that several threads share as a queue: Add at the end, Peek and Next at the front.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework
{
    public class SyncList<T>
    {
        protected readonly List<T> m_list = new List<T>();
        protected readonly object m_lock = new object();

        public int Count { get { lock (m_lock) return m_list.Count; } }
        public bool isEmpty => Count == 0;
        public T this[int index_] { get { lock (m_lock) return m_list[index_]; } }

        public virtual void Add(T item_)
        {
            lock (m_lock)
                m_list.Add(item_);
        }

        public virtual bool Remove(T item_)
        {
            lock (m_lock)
                return m_list.Remove(item_);
        }

        /// <summary>
        /// The first entry, or default when the list is empty.
        /// </summary>
        public T Peek()
        {
            lock (m_lock)
                return m_list.Count == 0 ? default(T) : m_list[0];
        }

        /// <summary>
        /// Takes the first entry off the list, or default when the list is empty.
        /// </summary>
        public virtual T Next()
        {
            lock (m_lock)
            {
                if (m_list.Count == 0)
                    return default(T);
                T item = m_list[0];
                m_list.RemoveAt(0);
                return item;
            }
        }

        public List<T> Find(Predicate<T> match_)
        {
            lock (m_lock)
                return m_list.FindAll(match_);
        }
    }
}
