/*
 * Keeps a key-to-value and a value-to-key dictionary in step, so each pair is found from either
 * side. Every public member takes m_pLock. The indexer's setter holds the lock while calling
 * RemoveByKey and Add, which take the same lock again. This works because a C# lock can be
 * re-entered by the thread that holds it. RemoveByValue takes no lock of its own and is private,
 * so it is only called with the lock already held.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools.DataStructures
{
    /// <summary>
    /// A one-to-one map that looks up both ways. Every call takes an internal lock, and Keys and
    /// Values return copies, so the map can be read from any thread.
    /// </summary>
    public class BiMap<K, V>
    {
        private object m_pLock = new object();
        private Dictionary<K, V> m_pByKey = new Dictionary<K, V>();
        private Dictionary<V, K> m_pByValue = new Dictionary<V, K>();

        public BiMap()
        {
        }

        /// <summary>
        /// Setting replaces any pair that holds the key or the value.
        /// </summary>
        public V this[K k]
        {
            // Throws KeyNotFoundException when the key is absent. Use TryGetByKey to avoid the
            // exception.
            get { lock (m_pLock) { return m_pByKey[k]; } }
            set
            {
                lock (m_pLock)
                {
                    // Example: with pairs (1,a) and (2,b), setting this[1] = b removes (1,a) by
                    // key and (2,b) by value, then adds (1,b), leaving a single pair. Without both
                    // removals, Add would throw on the duplicate.
                    RemoveByKey(k);
                    RemoveByValue(value);
                    Add(k, value);
                }
            }
        }

        public void Add(K k, V v)
        {
            lock (m_pLock)
            {
                if (m_pByKey.ContainsKey(k))
                    throw new ArgumentException(string.Format("Key: {0} already in keys.", k), "k");
                if (m_pByValue.ContainsKey(v))
                    throw new ArgumentException(string.Format("Value: {0} already in values.", v), "v");

                m_pByKey.Add(k, v);
                m_pByValue.Add(v, k);
            }
        }

        public IEnumerable<K> Keys
        {
            // ToArray runs inside the lock, so the caller enumerates a copy that later changes to
            // the map do not affect.
            get { lock (m_pLock) { return m_pByKey.Keys.ToArray(); } }
        }

        public IEnumerable<V> Values
        {
            get { lock (m_pLock) { return m_pByValue.Keys.ToArray(); } }
        }

        public bool TryGetByKey(K k, out V v)
        {
            lock (m_pLock) { return m_pByKey.TryGetValue(k, out v); }
        }

        public bool TryGetByValue(V v, out K k)
        {
            lock (m_pLock) { return m_pByValue.TryGetValue(v, out k); }
        }

        public bool RemoveByKey(K k)
        {
            lock (m_pLock)
            {
                V v;
                if (!m_pByKey.TryGetValue(k, out v))
                    return false;
                m_pByKey.Remove(k);
                return m_pByValue.Remove(v);
            }
        }

        /// <summary>
        /// Has no lock of its own. Only call it while m_pLock is held, as the indexer's setter
        /// does.
        /// </summary>
        private bool RemoveByValue(V v)
        {
            K k;
            if (!m_pByValue.TryGetValue(v, out k))
                return false;
            m_pByValue.Remove(v);
            return m_pByKey.Remove(k);
        }

        public bool ContainsKey(K k)
        {
            lock (m_pLock) { return m_pByKey.ContainsKey(k); }
        }

        public bool ContainsValue(V v)
        {
            lock (m_pLock) { return m_pByValue.ContainsKey(v); }
        }
    }
}
