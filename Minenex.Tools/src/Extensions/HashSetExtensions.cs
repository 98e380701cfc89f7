using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools.Extensions
{
    public static class HashSetExtensions
    {
        public static void AddRange<T>(this HashSet<T> pHashSet, IEnumerable<T> pItems)
        {
            if (pHashSet == null) throw new ArgumentNullException("pHashSet");
            if (pItems == null) throw new ArgumentNullException("pItems");

            // Items already present are ignored by Add, so duplicates are neither counted nor
            // reported.
            foreach (var pItem in pItems)
                pHashSet.Add(pItem);
        }

        public static void RemoveRange<T>(this HashSet<T> pHashSet, IEnumerable<T> pItems)
        {
            if (pHashSet == null) throw new ArgumentNullException("pHashSet");
            if (pItems == null) throw new ArgumentNullException("pItems");

            // Items not in the set are ignored.
            foreach (var pItem in pItems)
                pHashSet.Remove(pItem);
        }

        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> pSource)
        {
            if (pSource == null) throw new ArgumentNullException("pSource");
            return new HashSet<T>(pSource);
        }

        /// <summary>
        /// Pops all values from the collection and returns them as an enumerable
        /// </summary>
        public static IEnumerable<T> PopValues<T>(this HashSet<T> pHashSet)
        {
            if (pHashSet == null) throw new ArgumentNullException("pHashSet");

            // Get all values
            var pValues = pHashSet.ToArray();

            // Clear collection
            pHashSet.Clear();

            // Return all values
            return pValues;
        }

        /// <summary>
        /// Pops items from the collection and returns them as an enumerable, based on the provided selector func
        /// </summary>
        public static IEnumerable<T> PopValues<T>(this HashSet<T> pHashSet, Func<T, bool> pSelector)
        {
            if (pHashSet == null) throw new ArgumentNullException("pHashSet");
            if (pSelector == null) throw new ArgumentNullException("pSelector");

            // Get values matching selection
            var pMatchingValues = pHashSet.Where(pSelector).ToArray();

            // Remove values matching selection
            pHashSet.RemoveRange(pMatchingValues);

            // Return popped values
            return pMatchingValues;
        }
    }
}
