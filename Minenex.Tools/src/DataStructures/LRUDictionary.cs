/*
 * Keeps at most Capacity key/value pairs and evicts the least recently used one when an Add pushes
 * the count past that limit. Dict maps each key to its node in the LRU linked list, which runs
 * from oldest at the front to most recent at the back, so lookups, moves and evictions need no
 * search. Add and a successful TryGetValue (which the indexer getter goes through) place a node at
 * the back. ContainsKey, enumeration and replacing a value through the indexer leave the order
 * unchanged. Evicted, removed and cleared values are disposed when DisposeValues is set.
 */
#region Using Directives

using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

#endregion

namespace Minenex.Tools.DataStructures
{
	public class LRUDictionary<TKey, TValue> : IDictionary<TKey, TValue>
	{
		#region Structure/Subclass/Class
	
		/// <summary>
		/// Carries the key alongside the value so an eviction that starts from the list's front
		/// node can also remove the matching Dict entry.
		/// </summary>
		private class LRUItem<TIKey, TIValue>
		{
			public LRUItem(TIKey pKey, TIValue pValue) {
				Key = pKey;
				Value = pValue;
			}

			public TIKey Key { get; set; }
			public TIValue Value { get; set; }
		}
    
		#endregion

		#region Enumerator

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() {
			foreach (KeyValuePair<TKey, LinkedListNode<LRUItem<TKey, TValue>>> kvp in Dict)
				yield return new KeyValuePair<TKey, TValue>(kvp.Key, kvp.Value.Value.Value);
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		#endregion

		#region Unsupported Interface

		void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> pItem) {
			throw new NotSupportedException();
		}

		bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> pItem) {
			throw new NotSupportedException();
		}

		void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] pArray, int iArrayIndex) {
			throw new NotSupportedException();
		}

		bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> pItem) {
			throw new NotSupportedException();
		}
	
		#endregion

		#region Member Variables

		private Dictionary<TKey, LinkedListNode<LRUItem<TKey, TValue>>> Dict { get; set; }
		private LinkedList<LRUItem<TKey, TValue>> LRU { get; set; }

		public int Capacity { get; private set; }
		public bool DisposeValues { get; private set; }

		#endregion
	
		#region Constructor

		public LRUDictionary(int iCapacity, bool bDisposeValues = false) {
			if (iCapacity < 1)
				throw new ArgumentOutOfRangeException("iCapacity");
		
			Capacity = iCapacity;
			DisposeValues = bDisposeValues;

			// Sized one above Capacity because Add holds Capacity + 1 entries for a moment before
			// it evicts.
			Dict = new Dictionary<TKey, LinkedListNode<LRUItem<TKey, TValue>>>(iCapacity + 1);
			LRU = new LinkedList<LRUItem<TKey, TValue>>();
		}
	
		private void DisposeValue(TValue pValue) {
			if (DisposeValues && pValue is IDisposable)
				((IDisposable) pValue).Dispose();
		}

		#endregion

		#region Public Members
	
		/// <summary>
		/// Example with capacity 2: Add a, Add b, then TryGetValue a leaves the list as b, a. Add c
		/// makes it b, a, c, so the count of 3 exceeds 2 and b is evicted.
		/// </summary>
		public void Add(TKey pKey, TValue pValue) {
			// Instance item
			LinkedListNode<LRUItem<TKey, TValue>> pItem = LRU.AddLast(new LRUItem<TKey, TValue>(pKey, pValue));
		
			// Add to dict
			try {
				// A duplicate or null key makes Dict.Add throw. The node appended above is then
				// removed, so the list and the dictionary keep the same entries.
				Dict.Add(pKey, pItem);
			}
			catch {
				// Remove item if failed
				LRU.RemoveLast();
				throw;
			}
	
			// Remove oldest item if required
			if (LRU.Count > Capacity) {
				LRUItem<TKey, TValue> pOldest = LRU.First();
				Dict.Remove(pOldest.Key);
				LRU.RemoveFirst();
				DisposeValue(pOldest.Value);
			}
		}
		
		public bool Remove(TKey pKey) {
			LinkedListNode<LRUItem<TKey, TValue>> pItem;
	
			if (Dict.TryGetValue(pKey, out pItem)) {
				Dict.Remove(pKey);
				LRU.Remove(pItem);
				DisposeValue(pItem.Value.Value);
				return true;
			} else
				return false;
		}
		
		public bool TryGetValue(TKey pKey, out TValue pValue) {
			LinkedListNode<LRUItem<TKey, TValue>> pItem;

			// Succeeded
			if (Dict.TryGetValue(pKey, out pItem)) {
				LRU.Remove(pItem);
				LRU.AddLast(pItem);
				pValue = pItem.Value.Value;
				return true;
			} else {
				pValue = default(TValue);
				return false;
			}
		}

		public TValue this[TKey pKey] {
			get {
				TValue pValue;

				if (TryGetValue(pKey, out pValue))
					return pValue;

				throw new KeyNotFoundException();
			}
			set {
				// Set item
				LinkedListNode<LRUItem<TKey, TValue>> pItem;

				// An existing key only gets its value replaced, and its place in the recency order
				// stays as it was.
				if (Dict.TryGetValue(pKey, out pItem))
					pItem.Value.Value = value;
				else
					Add(pKey, value);
			}
		}

		public bool ContainsKey(TKey pKey) {
			return Dict.ContainsKey(pKey);
		}

		public bool ContainsValue(TValue pValue) {
			foreach (LinkedListNode<LRUItem<TKey, TValue>> pItem in Dict.Values)
				if (pItem.Value.Value.Equals(pValue))
					return true;
			
			return false;
		}
		
		public ICollection<TKey> Keys {
			get {
				return Dict.Keys;
			}
		}

		/// <summary>
		/// Builds a new list on each call, whereas Keys returns Dict's live key collection.
		/// </summary>
		public ICollection<TValue> Values {
			get {
				return Dict.Values.Select(v => v.Value.Value).ToList();
			}
		}

		public void Clear() {
			if (DisposeValues) {
				foreach (KeyValuePair<TKey, TValue> kvp in this)
					DisposeValue(kvp.Value);
			}

			Dict.Clear();
			LRU.Clear();
		}
		
		public int Count {
			get {
				return Dict.Count;
			}
		}
		
		public bool IsReadOnly {
			get {
				return false;
			}
		}
		
		#endregion
	}
}
