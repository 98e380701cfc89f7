/*
 * Enqueues a sequence in order, or dequeues a number of items into a new queue that keeps their
 * order.
 */
using System;
using System.Collections.Generic;

namespace Minenex.Tools.Extensions
{
    public static class QueueExtensions
    {
        public static void EnqueueRange<T>(this Queue<T> pQueue, IEnumerable<T> pItems)
        {
            if (pQueue == null) throw new ArgumentNullException("pQueue");
            if (pItems == null) throw new ArgumentNullException("pItems");

            foreach (T tiItem in pItems)
                pQueue.Enqueue(tiItem);
        }

        public static IEnumerable<T> DequeueAll<T>(this Queue<T> pQueue)
        {
            // Count is read once here, so only items present at the time of the call are taken.
            return Dequeue<T>(pQueue, pQueue.Count);
        }
        public static IEnumerable<T> Dequeue<T>(this Queue<T> pQueue, Int32 iCount)
        {
            if (pQueue == null) throw new ArgumentNullException("pQueue");
            if (iCount < 0) throw new ArgumentException("Count must be zero or positive");

            // Items are taken eagerly, not on enumeration. If iCount exceeds Count, Queue.Dequeue
            // throws on the empty queue, and the items already taken stay removed.
            Queue<T> pResultQueue = new Queue<T>(iCount);
            for (Int32 iIndex = 0; iIndex < iCount; iIndex++)
                pResultQueue.Enqueue(pQueue.Dequeue());
            return pResultQueue;
        }
    }
}
