using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools.Extensions;

namespace Minenex.Tools.DataStructures
{
   /// <summary>
   /// Keeps two maps in step: every key-value link is stored in both directions, and an entry
   /// exists only while its set is non-empty.
   /// </summary>
   public class MtMDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
   {
      /// <summary>
      /// A dictionary containing a map from keys to values.
      /// 
      /// Each key is guaranteed to have at least one value associated with it.
      /// </summary>
      Dictionary<TKey, HashSet<TValue>> _keyToValue;
      /// <summary>
      /// A dictionary containing a map from values to keys.
      /// 
      /// Each value is guaranteed to have at least one key associated with it.
      /// </summary>
      Dictionary<TValue, HashSet<TKey>> _valueToKey;

      /// <summary>
      /// An enumerable of all the values associated with the specified key.
      /// </summary>
      public IEnumerable<TValue> this[TKey key]
      {
         // The returned set is the live internal one, so later adds and removes show through it,
         // and changing the dictionary while enumerating it throws.
         get
         {
            // This will automatically throw KeyNotFoundException
            return _keyToValue[key];
         }
      }

      /// <summary>
      /// An enumerable of all the keys associated with the specified value.
      /// </summary>
      public IEnumerable<TKey> this[TValue item]
      {
         get
         {
            // Throws KeyNotFoundException when the value is not present.
            return _valueToKey[item];
         }
      }

      /// <summary>
      /// The number of keys in the dictionary.
      /// </summary>
      public int KeyCount
      {
         // Counts distinct keys, not pairs; the pair count is not tracked.
         get { return _keyToValue.Keys.Count; }
      }

      /// <summary>
      /// The number of values in the dictionary.
      /// </summary>
      public int ValueCount
      {
         get { return _valueToKey.Keys.Count; }
      }

      public bool IsReadOnly
      {
         get { return false; }
      }

      public ICollection<TKey> Keys
      {
         get { return _keyToValue.Keys; }
      }

      public ICollection<TValue> Values
      {
         get { return _valueToKey.Keys; }
      }

      /// <summary>
      /// Constructs an empty MtMDictionary with default initial capacity.
      /// </summary>
      public MtMDictionary()
      {
         _keyToValue = new Dictionary<TKey, HashSet<TValue>>();
         _valueToKey = new Dictionary<TValue, HashSet<TKey>>();
      }

      /// <summary>
      /// Constructs an empty MtMDictionary with the specified initial capacity.
      /// </summary>
      public MtMDictionary(int capacity)
      {
         _keyToValue = new Dictionary<TKey, HashSet<TValue>>(capacity);
         _valueToKey = new Dictionary<TValue, HashSet<TKey>>(capacity);
      }

      /// <summary>
      /// Constructs an MtMDictionary containing the elements provided.
      /// </summary>
      public MtMDictionary(ICollection<KeyValuePair<TKey, TValue>> items)
         : this(items.Count)
      {
         foreach (var item in items)
         {
            this.Add(item);
         }
      }

      /// <summary>
      /// Constructs an MtMDictionary containing the elements provided.
      /// </summary>
      public MtMDictionary(IEnumerable<KeyValuePair<TKey, TValue>> items)
         : this(items.Count())
      {
         // The sequence is enumerated twice: once by Count() to size the maps and again here.
         // Duplicate pairs are stored once.
         foreach (var item in items)
         {
            this.Add(item);
         }
      }

      /// <summary>
      /// Constructs an MtMDictionary containing the elements provided.
      /// </summary>
      public MtMDictionary(IDictionary<TKey, TValue> dictionary)
         : this(dictionary.Count)
      {
         foreach (var kvp in dictionary)
         {
            this.Add(kvp);
         }
      }

      /// <summary>
      /// Adds a KeyValuePair to the dictionary.
      /// </summary>
      public void Add(KeyValuePair<TKey, TValue> item)
      {
         this.InternalAdd(item.Key, item.Value);
      }

      /// <summary>
      /// Adds a KeyValuePair to the dictionary.
      /// </summary>
      public void Add(TKey key, TValue value)
      {
         this.InternalAdd(key, value);
      }

      /// <summary>
      /// Removes all elements from the dictionary.
      /// </summary>
      public void Clear()
      {
         _keyToValue.Clear();
         _valueToKey.Clear();
      }

      /// <summary>
      /// Determines if a key-value pair exists in the dictionary.
      /// </summary>
      public bool Contains(KeyValuePair<TKey, TValue> item)
      {
         return Contains(item.Key, item.Value);
      }

      /// <summary>
      /// Determines if a key-value pair exists in the dictionary.
      /// </summary>
      public bool Contains(TKey key, TValue value)
      {
         HashSet<TValue> values;
         // Checking one side is enough because both maps hold the same pairs.
         if (!_keyToValue.TryGetValue(key, out values))
            return false;
         return values.Contains(value);
      }

      /// <summary>
      /// Determines if a key exists in the dictionary.
      /// </summary>
      public bool ContainsKey(TKey key)
      {
         return _keyToValue.ContainsKey(key);
      }

      /// <summary>
      /// Determines if a value exists in the dictionary.
      /// </summary>
      public bool ContainsValue(TValue value)
      {
         return _valueToKey.ContainsKey(value);
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }

      public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
      {
         // Pairs come out grouped by key, in no defined order.
         foreach (var kvp in _keyToValue)
         {
            foreach (var value in kvp.Value)
            {
               yield return new KeyValuePair<TKey, TValue>(kvp.Key, value);
            }
         }
      }

      public bool Remove(KeyValuePair<TKey, TValue> item)
      {
         return this.Remove(item.Key, item.Value);
      }

      public bool Remove(TKey key, TValue value)
      {
         return this.InternalRemove(key, value);
      }

      /// <summary>
      /// Removes all KeyValuePairs containing the specified key.
      /// </summary>
      public bool RemoveKey(TKey key)
      {
         return this.InternalRemove(key);
      }

      /// <summary>
      /// Removes all KeyValuePairs containing the specified value.
      /// </summary>
      public bool RemoveValue(TValue value)
      {
         return this.InternalRemove(value);
      }

      public bool TryGetValues(TKey key, out IEnumerable<TValue> values)
      {
         HashSet<TValue> valuesSet;
         if (!_keyToValue.TryGetValue(key, out valuesSet))
         {
            // On a miss an empty array is returned rather than null, so callers can enumerate the
            // result without checking.
            values = new TValue[0];
            return false;
         }
         values = valuesSet;
         return true;
      }

      public bool TryGetKeys(TValue value, out IEnumerable<TKey> keys)
      {
         HashSet<TKey> keysSet;
         if (!_valueToKey.TryGetValue(value, out keysSet))
         {
            keys = new TKey[0];
            return false;
         }
         keys = keysSet;
         return true;
      }
      
      #region "Helper Methods"

      /// <summary>
      /// Adds a key-value pair to the dictionary.
      /// </summary>
      private bool InternalAdd(TKey key, TValue value)
      {
         if (!_keyToValue.ContainsKey(key))
            _keyToValue[key] = new HashSet<TValue>();

         // Sets ignore duplicates, so adding an existing pair changes nothing and returns false.
         bool returnVal = _keyToValue[key].Add(value);

         if (!_valueToKey.ContainsKey(value))
            _valueToKey[value] = new HashSet<TKey>();
         
         // When both maps agree, both Add calls give the same result; the OR reports the pair as
         // new if either side gained it.
         returnVal |= _valueToKey[value].Add(key);
         return returnVal;
      }
      
      /// <summary>
      /// Removes a specific key-value pair from the dictionary.
      /// </summary>
      private bool InternalRemove(TKey key, TValue value)
      {
         bool returnVal = false;
         HashSet<TValue> setOfKeyValues;
         if (_keyToValue.TryGetValue(key, out setOfKeyValues))
         {
            returnVal |= setOfKeyValues.Remove(value);
            // Dropping the emptied set keeps the rule that every stored key has at least one
            // value; without it ContainsKey and KeyCount would count keys with no values.
            if (setOfKeyValues.Count == 0)
               _keyToValue.Remove(key);
         }
         HashSet<TKey> setOfValuesKey;
         if (_valueToKey.TryGetValue(value, out setOfValuesKey))
         {
            returnVal |= setOfValuesKey.Remove(key);
            if (setOfValuesKey.Count == 0)
               _valueToKey.Remove(value);
         }
         return returnVal;
      }

      /// <summary>
      /// Removes all pairs with the specified key.
      /// </summary>
      private bool InternalRemove(TKey key)
      {  
         HashSet<TValue> removedValues;
         // The loop below relies on this key no longer being found in _keyToValue; otherwise each
         // InternalRemove call would remove from removedValues while it is being enumerated, which
         // throws InvalidOperationException.
         if (!_keyToValue.TryPopValue(key, out removedValues))
            return false;

         // Only the reverse links are left to clear. For pairs (a,1), (a,2), (b,1), removing a
         // drops value 2 entirely and leaves value 1 linked to b, so KeyCount and ValueCount both
         // become 1.
         foreach (var removedValue in removedValues)
         {
            this.InternalRemove(key, removedValue);
         }

         // Stored sets are never empty, so this is true whenever the key was found.
         return removedValues.Any();
      }

      /// <summary>
      /// Removes all pairs with the specified value.
      /// </summary>
      private bool InternalRemove(TValue value)
      {
         HashSet<TKey> removedKeys;
         // As above, the value's entry must already be gone from _valueToKey before the loop, or
         // removedKeys would change while being enumerated.
         if (!_valueToKey.TryPopValue(value, out removedKeys))
            return false;

         foreach (var removedKey in removedKeys)
         {
            this.InternalRemove(removedKey, value);
         }

         return removedKeys.Any();
      }

      #endregion
   }
}
