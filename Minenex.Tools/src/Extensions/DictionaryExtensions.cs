/*
 * Adds lookup, test, removal, grouping and formatting helpers to Dictionary, including overloads
 * for a dictionary whose values are inner dictionaries. The two-level overloads look up the outer
 * key first. When it is absent they return false or the default; otherwise they hand off to the
 * matching one-level method on the inner dictionary. ToKeyValueString joins the pairs that
 * ToKeyValueArray builds. No state is kept, and every method acts only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Minenex.Tools.Extensions 
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Returns the stored value for pKey, or pDefault when the key is missing, so a stored
        /// value equal to pDefault cannot be told apart from a miss.
        /// </summary>
        public static TValue TryGetValue<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, TKey pKey, TValue pDefault)
        {
            TValue tiValue;
            if (!pDictionary.TryGetValue(pKey, out tiValue))
                return pDefault;
            return tiValue;
        }
        /// <summary>
        /// A missing outer key sets pValue to default(TValue) and returns false, and a missing
        /// inner key does the same through the inner TryGetValue. For example, with {"a": {1:
        /// "x"}}, ("a", 1) gives true and "x", while ("b", 1) and ("a", 2) both give false.
        /// </summary>
        public static Boolean TryGetValue<TKey, TNestedKey, TValue>(this Dictionary<TKey, Dictionary<TNestedKey, TValue>> pDictionary, TKey pKey, TNestedKey pNestedKey, out TValue pValue)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");
            Dictionary<TNestedKey, TValue> tiDictionary;
            if (!pDictionary.TryGetValue(pKey, out tiDictionary))
            {
                pValue = default(TValue);
                return false;
            }
            return tiDictionary.TryGetValue(pNestedKey, out pValue);
        }
        /// <summary>
        /// Wraps the out overload, so a miss on either key yields pDefault.
        /// </summary>
        public static TValue TryGetValue<TKey, TNestedKey, TValue>(this Dictionary<TKey, Dictionary<TNestedKey, TValue>> pDictionary, TKey pKey, TNestedKey pNestedKey, TValue pDefault)
        {
            TValue tiValue;
            if (!TryGetValue(pDictionary, pKey, pNestedKey, out tiValue))
                return pDefault;
            return tiValue;
        }

        /// <summary>
        /// Reads and removes in one call: when pKey is present, pValue receives its value and
        /// Remove returns true; when absent, pValue is default(TValue) and the dictionary is
        /// unchanged.
        /// </summary>
        public static Boolean TryPopValue<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, TKey pKey, out TValue pValue)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");

            pValue = default(TValue);
            if (!pDictionary.TryGetValue(pKey, out pValue))
                return false;
            return pDictionary.Remove(pKey);
        }
        /// <summary>
        /// Stops at the first key found, and an empty pKeys returns false.
        /// </summary>
        public static Boolean ContainsAnyKey<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, IEnumerable<TKey> pKeys)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");
            if (pKeys == null) throw new ArgumentNullException("pKeys");

            return pKeys.Any(x => pDictionary.ContainsKey(x));
        }
        /// <summary>
        /// True when no key in pKeys is missing, so it stops at the first missing key and an empty
        /// pKeys returns true.
        /// </summary>
        public static Boolean ContainsAllKeys<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, IEnumerable<TKey> pKeys)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");
            if (pKeys == null) throw new ArgumentNullException("pKeys");

            return pKeys.Any(x => !pDictionary.ContainsKey(x)) == false;
        }
        /// <summary>
        /// A missing key returns false, so this method and ContainsAndNotEquals both return false
        /// for an absent key rather than being opposites. The test calls Equals on the stored
        /// value, so types without an override compare by reference.
        /// </summary>
        public static Boolean ContainsAndEquals<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, TKey pKey, TValue pValue)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");

            TValue tiValue;
            if (!pDictionary.TryGetValue(pKey, out tiValue))
                return false;
            return tiValue.Equals(pValue);
        }
        /// <summary>
        /// pComparer runs only when the key exists, and its result is returned unchanged.
        /// </summary>
        public static Boolean ContainsAndEquals<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, TKey pKey, Func<TValue, Boolean> pComparer)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");

            TValue tiValue;
            if (!pDictionary.TryGetValue(pKey, out tiValue))
                return false;
            return pComparer(tiValue);
        }
        /// <summary>
        /// Returns false when the outer key is missing; otherwise returns the one-level
        /// ContainsAndEquals result for pNestedKey in the inner dictionary.
        /// </summary>
        public static Boolean ContainsAndEquals<TKey, TNestedKey, TValue>(this Dictionary<TKey, Dictionary<TNestedKey, TValue>> pDictionary, TKey pKey, TNestedKey pNestedKey, TValue pValue)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");

            Dictionary<TNestedKey, TValue> tiDictionary;
            if (!pDictionary.TryGetValue(pKey, out tiDictionary))
                return false;
            return tiDictionary.ContainsAndEquals(pNestedKey, pValue);
        }
        /// <summary>
        /// Uses the same two-step lookup as the value overload, with pComparer applied to the inner
        /// value.
        /// </summary>
        public static Boolean ContainsAndEquals<TKey, TNestedKey, TValue>(this Dictionary<TKey, Dictionary<TNestedKey, TValue>> pDictionary, TKey pKey, TNestedKey pNestedKey, Func<TValue, Boolean> pComparer)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");

            Dictionary<TNestedKey, TValue> tiDictionary;
            if (!pDictionary.TryGetValue(pKey, out tiDictionary))
                return false;
            return tiDictionary.ContainsAndEquals(pNestedKey, pComparer);
        }
        /// <summary>
        /// The key must exist: for {k: 5}, (k, 6) gives true, (k, 5) gives false, and a missing key
        /// also gives false.
        /// </summary>
        public static Boolean ContainsAndNotEquals<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, TKey pKey, TValue pValue)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");

            TValue tiValue;
            if (!pDictionary.TryGetValue(pKey, out tiValue))
                return false;
            return tiValue.Equals(pValue) == false;
        }
        /// <summary>
        /// pComparer tests for equality, as in ContainsAndEquals; its result is negated.
        /// </summary>
        public static Boolean ContainsAndNotEquals<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, TKey pKey, Func<TValue, Boolean> pComparer)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");

            TValue tiValue;
            // A missing key returns false without calling pComparer.
            if (!pDictionary.TryGetValue(pKey, out tiValue))
                return false;
            return pComparer(tiValue) == false;
        }
        /// <summary>
        /// A miss on the outer key returns false; otherwise the inner one-level
        /// ContainsAndNotEquals decides.
        /// </summary>
        public static Boolean ContainsAndNotEquals<TKey, TNestedKey, TValue>(this Dictionary<TKey, Dictionary<TNestedKey, TValue>> pDictionary, TKey pKey, TNestedKey pNestedKey, TValue pValue)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");

            Dictionary<TNestedKey, TValue> tiDictionary;
            if (!pDictionary.TryGetValue(pKey, out tiDictionary))
                return false;
            return tiDictionary.ContainsAndNotEquals(pNestedKey, pValue);
        }
        /// <summary>
        /// Two-level form of the comparer overload; pComparer runs only when both keys exist.
        /// </summary>
        public static Boolean ContainsAndNotEquals<TKey, TNestedKey, TValue>(this Dictionary<TKey, Dictionary<TNestedKey, TValue>> pDictionary, TKey pKey, TNestedKey pNestedKey, Func<TValue, Boolean> pComparer)
        {
            if (pDictionary == null) throw new ArgumentNullException("pDictionary");

            Dictionary<TNestedKey, TValue> tiDictionary;
            if (!pDictionary.TryGetValue(pKey, out tiDictionary))
                return false;
            return tiDictionary.ContainsAndNotEquals(pNestedKey, pComparer);
        }
        /// <summary>
        /// Joins the pairs from ToKeyValueArray and passes "=" explicitly, which overrides that
        /// method's " " default. For example, {a: 1, b: 2} gives "a=1 b=2" in the dictionary's
        /// enumeration order, and a null dictionary gives an empty string.
        /// </summary>
        public static String ToKeyValueString<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, String sPairDelimiter = " ", String sKeyValueDelimiter = "=")
        {
            return String.Join(sPairDelimiter, pDictionary.ToKeyValueArray(sKeyValueDelimiter));
        }
        /// <summary>
        /// Builds the list eagerly, one "key, delimiter, value" string per pair via String.Format,
        /// so a null value formats as empty text. A null dictionary yields an empty array.
        /// </summary>
        public static IEnumerable<String> ToKeyValueArray<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, String sKeyValueDelimiter = " ")
        {
            if (pDictionary == null)
                return new String[] { };

            List<String> liPairs = new List<String>(pDictionary.Count);
            foreach (KeyValuePair<TKey, TValue> kvp in pDictionary)
                liPairs.Add(String.Format("{0}{1}{2}", kvp.Key, sKeyValueDelimiter, kvp.Value));

            return liPairs;
        }
        public static String ToKeyValueCSV<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary)
        {
            if (pDictionary == null)
                return String.Empty;

            StringBuilder sbResult = new StringBuilder();
            foreach (KeyValuePair<TKey, TValue> kvp in pDictionary)
            {
                // A comma goes before every pair but the first, giving for example "a:1,b:2"; keys
                // and values are written as they format, without quoting.
                if (sbResult.Length > 0)
                    sbResult.Append(',');
                sbResult.AppendFormat("{0}:{1}", kvp.Key, kvp.Value);
            }
            return sbResult.ToString();
        }
        /// <summary>
        /// The two-lambda call below binds to Enumerable.ToDictionary rather than back to this
        /// one-argument method, and duplicate keys make it throw ArgumentException.
        /// </summary>
        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source)
        {
            return source.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }
        /// <summary>
        /// Groups pSource into lists by key and keeps source order inside each list. For example,
        /// "ant", "bee" and "ape" keyed by first letter give {a: [ant, ape], b: [bee]}. Both
        /// selectors run once per item, in order.
        /// </summary>
        public static Dictionary<TKey, List<TElement>> ToDictionaryList<TSource, TKey, TElement>(
                this IEnumerable<TSource> pSource,
                Func<TSource, TKey> keySelector,
                Func<TSource, TElement> elementSelector)
        {
            if (pSource == null) throw new ArgumentNullException("pSource");
            if (keySelector == null) throw new ArgumentNullException("keySelector");
            if (elementSelector == null) throw new ArgumentNullException("elementSelector");

            Dictionary<TKey, List<TElement>> diResult = new Dictionary<TKey, List<TElement>>();
            foreach (TSource tiItem in pSource)
            {
                TKey tiKey = keySelector(tiItem);
                TElement tiValue = elementSelector(tiItem);
                List<TElement> tiList = null;
                // A list is created and stored the first time a key appears, and later items with
                // that key append to the same list.
                if (!diResult.TryGetValue(tiKey, out tiList))
                {
                    tiList = new List<TElement>();
                    diResult[tiKey] = tiList;
                }
                tiList.Add(tiValue);
            }
            return diResult;
        }
        /// <summary>
        /// Returns true if at least one key was removed. Missing or repeated keys are skipped, and
        /// an empty pKeys returns false.
        /// </summary>
        public static Boolean RemoveRange<TKey, TValue>(this Dictionary<TKey, TValue> pDictionary, IEnumerable<TKey> pKeys)
        {
            Boolean bResult = false;

            // "|=" keeps an earlier true result and, unlike "||", still calls Remove for every
            // key.
            foreach (TKey tiKey in pKeys)
                bResult |= pDictionary.Remove(tiKey);

            return bResult;
        }

        /// <summary>
        /// valueToAddGetter runs only on a miss, and its result is both stored and returned, so
        /// later calls get the same instance.
        /// </summary>
        public static TValue GetOrAddValue<TKey, TValue>(this Dictionary<TKey, TValue> source, TKey key, Func<TValue> valueToAddGetter)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (valueToAddGetter == null) throw new ArgumentNullException("valueToAddGetter");

            TValue diResult;
            if (!source.TryGetValue(key, out diResult))
            {
                diResult = valueToAddGetter();
                // Add throws ArgumentException if the key exists by now, for example if
                // valueToAddGetter itself added it.
                source.Add(key, diResult);
            }
            return diResult;
        }
    }
}
