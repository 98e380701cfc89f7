/*
 * Renders objects as readable text for debug logging, and converts values through
 * Convert.ChangeType. DumpToString(Object) picks a format from the runtime type. The sequence and
 * dictionary overloads dump each element or key and value back through DumpToString(Object), so
 * nested collections produce nested braces. Every overload renders null as "<null>" and an empty
 * collection as "<empty>".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// These markers are shared by every overload, so null and empty collections look the same
        /// at any nesting depth.
        /// </summary>
        private static readonly String RETURN_VALUE_NULL = "<null>";
        private static readonly String RETURN_VALUE_EMPTY_SET = "<empty>";
        private static readonly String LIST_ITEM_SEPARATOR = ", ";

        /// <summary>
        /// Convert.ChangeType requires IConvertible and throws InvalidCastException otherwise.
        /// </summary>
        public static Object ToType(this Object pObject, Type pType)
        {
            return Convert.ChangeType(pObject, pType);
        }
        /// <summary>
        /// pType is independent of T. If Convert.ChangeType returns anything other than a T, the
        /// cast throws InvalidCastException; "42".ToType&lt;Int32&gt;(typeof(Int32)) gives 42.
        /// </summary>
        public static T ToType<T>(this Object pObject, Type pType)
        {
            return (T)Convert.ChangeType(pObject, pType);
        }
        public static void DumpToDebugLog(this Object pObject)
        {
            // pObject has static type Object here, so the runtime type dispatch in
            // DumpToString(Object) decides the format even for collections.
            String sValue = pObject.DumpToString();
            DebugLog.Debug(sValue);
        }
        /// <summary>
        /// Dumps each element recursively inside braces. A null sequence gives "&lt;null&gt;" and
        /// an empty one gives "&lt;empty&gt;".
        /// </summary>
        public static String DumpToString<T>(this IEnumerable<T> pIEnumerable)
        {
            if (pIEnumerable == null)
                return RETURN_VALUE_NULL;

            List<String> liRetVal = new List<String>();
            foreach (T item in pIEnumerable)
                liRetVal.Add(item.DumpToString());

            // The emptiness check comes after enumeration because a sequence exposes no count up
            // front. Each item adds one entry, so zero entries means an empty source.
            if (liRetVal.Count == 0)
                return RETURN_VALUE_EMPTY_SET;

            return String.Format("{{ {0} }}", String.Join(LIST_ITEM_SEPARATOR, liRetVal.ToArray()));
        }
        /// <summary>
        /// DumpToString(Object) reaches this overload for sequences that are not dictionaries; a
        /// List&lt;Int32&gt; of 1 and 2 gives "{ 1, 2 }".
        /// </summary>
        public static String DumpToString(this IEnumerable pIEnumerable)
        {
            if (pIEnumerable == null)
                return RETURN_VALUE_NULL;

            List<String> liRetVal = new List<String>();
            foreach (var item in pIEnumerable)
                liRetVal.Add(item.DumpToString());

            if (liRetVal.Count == 0)
                return RETURN_VALUE_EMPTY_SET;

            return String.Format("{{ {0} }}", String.Join(LIST_ITEM_SEPARATOR, liRetVal.ToArray()));
        }
        /// <summary>
        /// Only a call with static type IDictionary&lt;TKey, TValue&gt; reaches this overload; {a:
        /// 1} gives "{ "a": 1 }", with the string key quoted.
        /// </summary>
        public static String DumpToString<TKey, TValue>(this IDictionary<TKey, TValue> pIDictionary)
        {
            if (pIDictionary == null)
                return RETURN_VALUE_NULL;
            if (pIDictionary.Count == 0)
                return RETURN_VALUE_EMPTY_SET;

            List<String> liRetVal = new List<String>(pIDictionary.Count);
            // Each value is read through the indexer, one lookup per key.
            foreach (TKey key in pIDictionary.Keys)
                liRetVal.Add(String.Format("{0}: {1}", key.DumpToString(), pIDictionary[key].DumpToString()));

            return String.Format("{{ {0} }}", String.Join(LIST_ITEM_SEPARATOR, liRetVal.ToArray()));
        }
        /// <summary>
        /// DumpToString(Object) sends every dictionary here, because dictionaries are excluded from
        /// its IEnumerable branch.
        /// </summary>
        public static String DumpToString(this IDictionary pIDictionary)
        {
            if (pIDictionary == null)
                return RETURN_VALUE_NULL;
            if (pIDictionary.Count == 0)
                return RETURN_VALUE_EMPTY_SET;

            List<String> liRetVal = new List<String>(pIDictionary.Count);
            foreach (Object key in pIDictionary.Keys)
                liRetVal.Add(String.Format("{0}: {1}", key.DumpToString(), pIDictionary[key].DumpToString()));

            return String.Format("{{ {0} }}", String.Join(LIST_ITEM_SEPARATOR, liRetVal.ToArray()));
        }
        /// <summary>
        /// Arrays are checked before IEnumerable because arrays implement IEnumerable. Strings are
        /// also checked first so they are quoted instead of being dumped char by char.
        /// </summary>
        public static String DumpToString(this Object pObject)
        {
            if (pObject == null)
                return RETURN_VALUE_NULL;

            if (pObject is Array)
            {
                Array tiArray = pObject as Array;
                // An empty array returns before its element type is inspected, so an empty enum
                // array also gives "<empty>".
                if (tiArray.Length == 0)
                    return RETURN_VALUE_EMPTY_SET;

                Type tiArrayType = tiArray.GetElementType();
                if (tiArrayType.IsEnum)
                    return String.Join(LIST_ITEM_SEPARATOR, tiArray.GetElements<Enum>().Select(x => x.ToString())); // enums DumpToString as ToString is overridden
                if (pObject is Byte[]) return ((Byte[])pObject).ToHexString();
                // String arrays are joined without braces or quotes.
                if (pObject is String[]) return String.Join(LIST_ITEM_SEPARATOR, pObject as String[]);
                if (pObject is Object[])
                {
                    List<String> liTemp = new List<String>();
                    foreach (Object pItem in pObject as Object[])
                        liTemp.Add(pItem.DumpToString());
                    // Each item is dumped first and the resulting String[] is dumped again, so the
                    // output is wrapped in braces and string items are not quoted a second time.
                    return liTemp.ToArray().DumpToString();
                }
                // Value-type arrays such as Int32[] are not Object[]. They are boxed, converted
                // with ToString and dumped as a String[]; {1, 2} gives "{ "1", "2" }".
                return tiArray.OfType<Object>().Select(x => x.ToString()).ToArray().DumpToString();
            }
            else if (pObject is String)
                return String.Format("\"{0}\"", pObject);
            else if (pObject is IEnumerable && !(pObject is IDictionary))
                return DumpToString(pObject as IEnumerable);
            else if (pObject is IDictionary)
                return DumpToString(pObject as IDictionary);

            // Any other object falls back to its own ToString, so the type's override decides the
            // text.
            return pObject.ToString();
        }
    }
}
