/*
 * Maps keys to closed value ranges and answers lookups both ways: a key gives its range, and a
 * value gives a key whose range contains it. Lookups by value scan every entry, so their cost
 * grows with Count. Where ranges overlap, they return whichever matching entry the dictionary
 * enumerates first.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Minenex.Tools.DataStructures
{
    public class RangeMap<K, V>
        : IEnumerable
        where V : IComparable<V>
    {
        /// <summary>
        /// Item1 is the lower bound and Item2 the upper bound; both are inclusive.
        /// </summary>
        private Dictionary<K, Tuple<V, V>> m_pRanges;

        public RangeMap()
        {
            m_pRanges = new Dictionary<K, Tuple<V, V>>();
        }

        public RangeMap(int iCapacity)
        {
            m_pRanges = new Dictionary<K, Tuple<V, V>>(iCapacity);
        }

        /// <summary>
        /// Yields KeyValuePair&lt;K, Tuple&lt;V, V&gt;&gt; items as plain objects.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return m_pRanges.GetEnumerator();
        }

        public void Clear()
        {
            m_pRanges.Clear();
        }

        public Tuple<V, V> this[K k]
        {
            get { return m_pRanges[k]; }
            // Assigns directly, without the lower ≤ upper check that Set makes.
            set { m_pRanges[k] = value; }
        }

        /// <summary>
        /// Throws KeyNotFoundException when no range contains v.
        /// </summary>
        public K this[V v]
        {
            get { return GetByValue(v); }
        }

        public void Add(K k, V pLowerBound, V pUpperBound)
        {
            Add(k, Tuple.Create(pLowerBound, pUpperBound));
        }
        /// <summary>
        /// A duplicate key throws ArgumentException; otherwise the range is validated as in Set.
        /// </summary>
        public void Add(K k, Tuple<V, V> v)
        {
            if (m_pRanges.ContainsKey(k))
                throw new ArgumentException(string.Format("Key: {0} already in keys.", k.ToString()), "k");
            Set(k, v);
        }
        
        public void Set(K k, V pLowerBound, V pUpperBound)
        {
            Set(k, Tuple.Create(pLowerBound, pUpperBound));
        }
        /// <summary>
        /// Equal bounds are allowed and give a one-value range. A lower bound above the upper bound
        /// throws, and an existing key is overwritten.
        /// </summary>
        public void Set(K k, Tuple<V, V> v)
        {
            if (v.Item1.CompareTo(v.Item2) > 0)
                throw new ArgumentOutOfRangeException(string.Format("Lower bound value ({0}) cannot be greater than upper bound value ({1}) for key {2}.", v.Item1, v.Item2, k));

            m_pRanges[k] = v;
        }

        public Tuple<V, V> GetByKey(K k)
        {
            return m_pRanges[k];
        }

        public K GetByValue(V v)
        {
            foreach (KeyValuePair<K, Tuple<V, V>> pItem in m_pRanges)
            {
                // Both ends are inclusive: with the range 10..20, the values 10 and 20 match and
                // 21 does not.
                if (v.CompareTo(pItem.Value.Item1) >= 0 && v.CompareTo(pItem.Value.Item2) <= 0)
                    return pItem.Key;
            }

            throw new KeyNotFoundException(string.Format("Value not found in collection: {0}.", v));
        }

        public IEnumerable<K> Keys
        {
            get { return m_pRanges.Keys; }
        }

        public IEnumerable<Tuple<V, V>> Values
        {
            get { return m_pRanges.Values; }
        }

        public bool TryGetByKey(K k, out Tuple<V, V> v)
        {
            if (m_pRanges.TryGetValue(k, out v))
                return true;
            v = null;
            return false;
        }

        /// <summary>
        /// On a miss k is default(K), so only the return value tells a miss apart from a found
        /// default key.
        /// </summary>
        public bool TryGetByValue(V v, out K k)
        {
            foreach (KeyValuePair<K, Tuple<V, V>> pItem in m_pRanges)
            {
                if (v.CompareTo(pItem.Value.Item1) >= 0 && v.CompareTo(pItem.Value.Item2) <= 0)
                {
                    k = pItem.Key;
                    return true;
                }
            }

            k = default(K);
            return false;
        }

        public bool Remove(K k)
        {
            return m_pRanges.Remove(k);
        }

        public bool ContainsKey(K k)
        {
            return m_pRanges.ContainsKey(k);
        }

        public bool ContainsValue(V v)
        {
            // Uses the same inclusive test and returns true as soon as any range contains v.
            foreach (KeyValuePair<K, Tuple<V, V>> pItem in m_pRanges)
            {
                if (v.CompareTo(pItem.Value.Item1) >= 0 && v.CompareTo(pItem.Value.Item2) <= 0)
                    return true;
            }
            return false;
        }

        public int Count
        {
            get { return m_pRanges.Count; }
        }
    }
}
