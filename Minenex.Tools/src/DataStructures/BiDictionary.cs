/*
 * Keeps two dictionaries in step, so a value is found from one key, and one key is found from the
 * other. m_pByKey1 holds each first key with its second key and value; m_pByKey2 maps each second
 * key back to its first key. Add and both Remove methods change the two dictionaries together. To
 * find a value from a second key, call TryGetKey1ByKey2 and then TryGetValueByKey1.
 */
using System;
using System.Collections.Generic;

namespace Minenex.Tools.DataStructures
{
    /// <summary>
    /// Holds values under two keys, each unique on its own side: a value is found through
    /// either key, and one key through the other.
    /// </summary>
    public class BiDictionary<K1, K2, V>
    {
        /// <summary>
        /// Count is read from this dictionary, which holds exactly one entry per pair.
        /// </summary>
        private Dictionary<K1, Tuple<K2, V>> m_pByKey1 = new Dictionary<K1, Tuple<K2, V>>();
        private Dictionary<K2, K1> m_pByKey2 = new Dictionary<K2, K1>();

        public int Count
        {
            get { return m_pByKey1.Count; }
        }

        public void Clear()
        {
            m_pByKey1.Clear();
            m_pByKey2.Clear();
        }

        public void Add(K1 k1, K2 k2, V v)
        {
            // Both keys are checked before either dictionary changes, so a duplicate key throws
            // and leaves both dictionaries untouched.
            if (m_pByKey1.ContainsKey(k1))
                throw new ArgumentException(string.Format("Key: {0} already in keys.", k1), "k1");
            if (m_pByKey2.ContainsKey(k2))
                throw new ArgumentException(string.Format("Key: {0} already in keys.", k2), "k2");

            m_pByKey1.Add(k1, Tuple.Create(k2, v));
            m_pByKey2.Add(k2, k1);
        }

        public bool TryGetKey1ByKey2(K2 k2, out K1 k1)
        {
            return m_pByKey2.TryGetValue(k2, out k1);
        }

        public bool TryGetValueByKey1(K1 k1, out V v)
        {
            Tuple<K2, V> pItem;
            if (m_pByKey1.TryGetValue(k1, out pItem))
            {
                v = pItem.Item2;
                return true;
            }
            v = default(V);
            return false;
        }

        public bool ContainsKey1(K1 k1)
        {
            return m_pByKey1.ContainsKey(k1);
        }

        public bool ContainsKey2(K2 k2)
        {
            return m_pByKey2.ContainsKey(k2);
        }

        public bool RemoveByKey1(K1 k1)
        {
            Tuple<K2, V> pItem;
            if (!m_pByKey1.TryGetValue(k1, out pItem))
                return false;
            m_pByKey1.Remove(k1);
            // The result is the removal from the second dictionary. It is true while the two
            // dictionaries are in step.
            return m_pByKey2.Remove(pItem.Item1);
        }

        public bool RemoveByKey2(K2 k2)
        {
            K1 k1;
            if (!m_pByKey2.TryGetValue(k2, out k1))
                return false;
            m_pByKey2.Remove(k2);
            return m_pByKey1.Remove(k1);
        }
    }
}
