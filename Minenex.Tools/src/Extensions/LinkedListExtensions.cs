/*
 * Adds items from a sequence to either end of a LinkedList, or removes a given number of nodes
 * from either end, one call per item.
 */
using System;
using System.Collections.Generic;

namespace Minenex.Tools.Extensions
{
    public static class LinkedListExtensions
    {
        public static void AddFirstRange<T>(this LinkedList<T> pLinkedList, IEnumerable<T> pItems)
        {
            if (pLinkedList == null) throw new ArgumentNullException("pLinkedList");
            if (pItems == null) throw new ArgumentNullException("pItems");

            // Each item goes to the front, so the sequence ends up reversed: adding 1, 2, 3 to an
            // empty list gives 3, 2, 1.
            foreach (T tiItem in pItems)
                pLinkedList.AddFirst(tiItem);
        }
        public static void AddLastRange<T>(this LinkedList<T> pLinkedList, IEnumerable<T> pItems)
        {
            if (pLinkedList == null) throw new ArgumentNullException("pLinkedList");
            if (pItems == null) throw new ArgumentNullException("pItems");

            // Appending keeps the sequence order.
            foreach (T tiItem in pItems)
                pLinkedList.AddLast(tiItem);
        }

        public static void RemoveFirst<T>(this LinkedList<T> pLinkedList, Int32 iCount)
        {
            if (pLinkedList == null) throw new ArgumentNullException("pLinkedList");
            if (iCount < 0) throw new ArgumentException("Count must be zero or positive");

            // LinkedList.RemoveFirst throws InvalidOperationException once the list is empty, so
            // an iCount above Count fails only after the existing nodes are already removed.
            for (Int32 iIndex = 0; iIndex < iCount; iIndex++)
                pLinkedList.RemoveFirst();
        }
        public static void RemoveLast<T>(this LinkedList<T> pLinkedList, Int32 iCount)
        {
            if (pLinkedList == null) throw new ArgumentNullException("pLinkedList");
            if (iCount < 0) throw new ArgumentException("Count must be zero or positive");

            // As in RemoveFirst, an iCount above Count throws after the list has been emptied.
            for (Int32 iIndex = 0; iIndex < iCount; iIndex++)
                pLinkedList.RemoveLast();
        }
    }
}
