using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace Minenex.Tools.DataStructures
{
    /// <summary>
    /// FIFO queue that holds each item at most once. The HashSet mirrors the queue's contents for
    /// O(1) membership checks.
    /// </summary>
    public class UniqueQueue<T> : IEnumerable<T>
    {
        #region Private

        Queue<T> m_pQueue;
        HashSet<T> m_pUnique;

        #endregion
        #region Public

        public UniqueQueue()
        {
            m_pQueue = new Queue<T>();
            m_pUnique = new HashSet<T>();
        }

        public UniqueQueue(IEqualityComparer<T> comparer)
        {
            m_pQueue = new Queue<T>();
            m_pUnique = new HashSet<T>(comparer);
        }

        public UniqueQueue(int capacity)
        {
            m_pQueue = new Queue<T>(capacity);
            m_pUnique = new HashSet<T>();
        }

        /// <summary>
        /// Distinct is lazy, so the source is enumerated twice here. It must give the same items
        /// both times.
        /// </summary>
        public UniqueQueue(IEnumerable<T> collection)
        {
            collection = collection.Distinct();
            m_pQueue = new Queue<T>(collection);
            m_pUnique = new HashSet<T>(collection);
        }

        public UniqueQueue(IEnumerable<T> collection, IEqualityComparer<T> comparer)
        {
            collection = collection.Distinct(comparer);
            m_pQueue = new Queue<T>(collection);
            m_pUnique = new HashSet<T>(collection,comparer);
        }

        /// <summary>
        /// Mode for new pushes to the queue.
        /// True = when an item that is already in the queue is added again it is moved
        /// to the last position; False = it is left in its position
        /// </summary>
        public bool MoveNewItemLast
        {
            get;
            set;
        }

        public bool Contains(T item)
        {
            return m_pUnique.Contains(item);
        }

        /// <summary>
        /// Returns false only when the item is already present and MoveNewItemLast is off.
        /// </summary>
        public bool Enqueue(T item)
        {
            if (!m_pUnique.Add(item))
            {
                if (MoveNewItemLast)
                {
                    // Remove also deletes the item from m_pUnique, so it has to be added back
                    // before it is enqueued.
                    Remove(item);
                    m_pUnique.Add(item);
                }
                else return false;
            }
            m_pQueue.Enqueue(item);
            return true;
        }

        public T Dequeue()
        {
            // Throws InvalidOperationException on an empty queue, before m_pUnique is touched.
            T item = m_pQueue.Dequeue();
            m_pUnique.Remove(item);
            return item;
        }

        public T Peek()
        {
            return m_pQueue.Peek();
        }

        public void Clear()
        {
            m_pUnique.Clear();
            m_pQueue.Clear();
        }

        public T[] ToArray()
        {
            return m_pQueue.ToArray();
        }

        public int Count
        {
            get
            {
                return m_pQueue.Count;
            }
        }

        /// <summary>
        /// Remove an item from the queue, in a slightly expensive way
        /// </summary>
        /// <param name="pItem"></param>
        /// <returns></returns>
        public bool Remove(T pItem)
        {
            bool bFound = false;
            Queue<T> pNewQueue = new Queue<T>();
            // Rebuilds the whole queue, O(n), keeping the order of the remaining items.
            while (m_pQueue.Count > 0)
            {
                T pQueuedItem = m_pQueue.Dequeue();
                if (m_pUnique.Comparer.Equals(pQueuedItem, pItem)) //it's the same object as the one we're removing, just ignore it and not put it back in the queue
                {
                    bFound = true;
                    continue;
                }
                pNewQueue.Enqueue(pQueuedItem);
            }
            m_pQueue = pNewQueue;
            if (bFound) m_pUnique.Remove(pItem);
            return bFound;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return m_pQueue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_pQueue.GetEnumerator();
        }

        #endregion
    }
}
