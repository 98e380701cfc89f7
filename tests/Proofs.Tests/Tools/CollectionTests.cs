/*
 * Tests the collection types: an LRU dictionary that disposes the values it drops, a queue that
 * keeps items unique, many-to-many and range maps, relation maps with one or many partners,
 * hierarchical ids, object grouping ids, progress trees and natural-order string sorting. Each
 * test builds a small structure, changes it step by step and checks the state after each step. The
 * expected values are traced from these steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Minenex.Tools.Comparers;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;
using Xunit;

namespace Proofs.Tests.Tools
{
	public class CollectionTests
	{
		/// <summary>
		/// Records whether Dispose ran, so the test can see which values the LRU dictionary
		/// dropped.
		/// </summary>
		private class Disposable : IDisposable
		{
			public bool Disposed;
			public void Dispose() { Disposed = true; }
		}

		/// <summary>
		/// Relation kinds used as keys for the relation maps; a pair can exist under each kind
		/// separately.
		/// </summary>
		private enum TRelation { Owner = 1, User = 2 }

		[Fact]
		public void LRUDictionaryAndUniqueQueue_EvictAndKeepItemsUnique()
		{
			var pA = new Disposable();
			var pB = new Disposable();
			// Capacity 2; with true, the test expects values to be disposed when they are evicted
			// or removed.
			var pLru = new LRUDictionary<string, Disposable>(2, true);
			pLru.Add("a", pA);
			pLru.Add("b", pB);
			// Reading "a" marks it as recently used, so adding "c" evicts "b" rather than "a".
			Assert.True(pLru.TryGetValue("a", out _));
			pLru["c"] = new Disposable();
			Assert.Equal(new[] { "a", "c" }, pLru.Keys.OrderBy(k => k));
			Assert.True(pB.Disposed && !pA.Disposed);
			Assert.Throws<KeyNotFoundException>(() => pLru["b"]);
			Assert.True(pLru.Remove("a") && pA.Disposed);
			// Adding a key that already exists throws and leaves the count at 1.
			Assert.Throws<ArgumentException>(() => pLru.Add("c", null));
			Assert.Equal(1, pLru.Count);

			// Duplicates in the source are dropped and each item keeps its first position: 1, 2,
			// 1, 3 gives 1, 2, 3.
			var pQueue = new UniqueQueue<int>(new[] { 1, 2, 1, 3 });
			Assert.Equal(new[] { 1, 2, 3 }, pQueue.ToArray());
			// By default, enqueueing an item that is already queued is refused and returns false.
			Assert.False(pQueue.Enqueue(2));
			pQueue.MoveNewItemLast = true;
			// With MoveNewItemLast, re-enqueueing an existing item moves it to the end and returns
			// true: 1, 2, 3 becomes 2, 3, 1.
			Assert.True(pQueue.Enqueue(1));
			Assert.Equal(new[] { 2, 3, 1 }, pQueue);
			// Dequeue takes 2 from the front, Remove drops 3, and 2 is enqueued again, leaving 1,
			// 2.
			Assert.Equal(2, pQueue.Dequeue());
			Assert.True(pQueue.Remove(3) && !pQueue.Contains(3));
			Assert.True(pQueue.Enqueue(2));
			Assert.Equal(new[] { 1, 2 }, pQueue.ToArray());
			// Remove matches by the queue's comparer and takes null items
			var pNames = new UniqueQueue<string>(StringComparer.OrdinalIgnoreCase) { MoveNewItemLast = true };
			pNames.Enqueue("a");
			pNames.Enqueue("b");
			// "A" equals "a" under the ignore-case comparer, so it moves last and the stored item
			// becomes "A".
			Assert.True(pNames.Enqueue("A"));
			Assert.Equal(new[] { "b", "A" }, pNames);
			Assert.True(pNames.Enqueue(null) && pNames.Remove("b"));
			Assert.Equal(new[] { "A", null }, pNames);
		}

		[Fact]
		public void MtMDictionaryAndRangeMap_MapBothWays()
		{
			// Keys and values map many-to-many, and each side can be looked up from the other.
			var pMtM = new MtMDictionary<string, int>();
			pMtM.Add("a", 1);
			pMtM.Add("a", 2);
			pMtM.Add(new KeyValuePair<string, int>("b", 1));
			Assert.Equal(new[] { 1, 2 }, pMtM["a"].OrderBy(i => i));
			Assert.Equal(new[] { "a", "b" }, pMtM[1].OrderBy(s => s));
			Assert.True(pMtM.Contains("b", 1) && !pMtM.Contains("b", 2));
			// Removing "a" removes its pairs with 1 and 2. Value 2 has no key left and goes too,
			// leaving one key ("b") and one value (1).
			Assert.True(pMtM.RemoveKey("a"));
			Assert.Equal((1, 1), (pMtM.KeyCount, pMtM.ValueCount));
			// On a miss, the out collection is empty rather than null.
			Assert.False(pMtM.TryGetKeys(2, out var pKeys));
			Assert.Empty(pKeys);
			Assert.True(pMtM.RemoveValue(1));
			Assert.Empty(pMtM);

			// Both bounds are inclusive: 9 falls in "low" (0 to 9) and 10 falls in "high" (10 to
			// 20).
			var pRanges = new RangeMap<string, int>();
			pRanges.Add("low", 0, 9);
			pRanges.Add("high", Tuple.Create(10, 20));
			Assert.Equal("high", pRanges.GetByValue(10));
			Assert.Equal("low", pRanges[9]);
			Assert.Throws<KeyNotFoundException>(() => pRanges.GetByValue(21));
			Assert.False(pRanges.TryGetByValue(21, out _));
			// Add rejects an existing key. Set rejects a minimum above the maximum, and otherwise
			// replaces the range of an existing key.
			Assert.Throws<ArgumentException>(() => pRanges.Add("low", 1, 2));
			Assert.Throws<ArgumentOutOfRangeException>(() => pRanges.Set("bad", 5, 4));
			pRanges.Set("low", -5, 9);
			Assert.True(pRanges.ContainsValue(-5) && !pRanges.ContainsValue(21));
		}

		[Fact]
		public void RelationMaps_RelateItemsPerRelation()
		{
			// Each relation links one first item to one second item.
			var pMap = new RelationMap<string, string>();
			pMap.Add(TRelation.Owner, "alice", "car");
			pMap.Add(TRelation.User, "bob", "car");
			pMap.Add(TRelation.User, "alice", "bike");
			// Adding the same pair a second time does not create a second relation.
			pMap.Add(TRelation.User, "bob", "car");
			Assert.Equal("car", pMap.GetItem2(TRelation.Owner, "alice"));
			Assert.Equal("bob", pMap.GetItem1(TRelation.User, "car"));
			Assert.Null(pMap.GetItem2(TRelation.Owner, "bob"));
			Assert.Equal(new[] { "alice", "bob" }, pMap.GetRelations1("car").Select(r => r.Item).OrderBy(s => s));
			// Removal is limited to the given relation, so alice keeps her User link to "bike".
			Assert.True(pMap.RemoveItem1(TRelation.Owner, "alice"));
			Assert.Null(pMap.GetItem2(TRelation.Owner, "alice"));
			Assert.Equal("bike", pMap.GetItem2(TRelation.User, "alice"));
			Assert.Equal(new[] { "bob" }, pMap.GetRelations1("car").Select(r => r.Item));
			// Removing a second item drops it from every relation it is in.
			Assert.True(pMap.RemoveItem2("car"));
			Assert.Empty(pMap.GetRelations1("car"));
			// Removing one pair keeps the others: alice owns car, then van, which bob owned first
			pMap.Add(TRelation.Owner, "alice", "car");
			pMap.Add(TRelation.Owner, "bob", "van");
			pMap.Add(TRelation.Owner, "alice", "van");
			// After "car" and bob's Owner link are removed, alice's own link to "van" remains,
			// seen from both sides.
			Assert.True(pMap.RemoveItem2("car") && pMap.RemoveItem1(TRelation.Owner, "bob"));
			Assert.Equal(("van", "alice"), (pMap.GetItem2(TRelation.Owner, "alice"), pMap.GetItem1(TRelation.Owner, "van")));
			Assert.Equal(new[] { "alice" }, pMap.GetRelations1("van").Select(r => r.Item));
			Assert.Contains("van", pMap.GetRelations2("alice").Select(r => r.Item));

			// The multi map lets one first item relate to several second items under the same
			// relation.
			var pMulti = new RelationMapMulti<string, string>();
			pMulti.Add(TRelation.Owner, "alice", "car");
			pMulti.Add(TRelation.Owner, "alice", "bike");
			pMulti.Add(TRelation.User, "bob", "car");
			Assert.Equal(new[] { "bike", "car" }, pMulti.GetItems2(TRelation.Owner, "alice").OrderBy(s => s));
			Assert.Equal(new[] { "alice" }, pMulti.GetRelations1("bike").Select(r => r.Item));
			Assert.Equal(new[] { "alice", "bob" }, pMulti.GetRelations1("car").Select(r => r.Item).OrderBy(s => s));
			// Removing "car" removes it from alice's Owner set and from bob's User set.
			pMulti.RemoveItem2("car");
			Assert.Equal(new[] { "bike" }, pMulti.GetItems2(TRelation.Owner, "alice"));
			Assert.Empty(pMulti.GetItems2(TRelation.User, "bob"));
			Assert.Empty(pMulti.GetRelations1("car"));
			// GetRelations2 entries hold a collection of items, so SelectMany flattens them.
			Assert.Equal(new[] { "bike" }, pMulti.GetRelations2("alice").SelectMany(r => r.Item));
			pMulti.Add(TRelation.Owner, "alice", "van");
			Assert.True(pMulti.Remove(TRelation.Owner, "alice", "bike"));
			Assert.Equal(new[] { "alice" }, pMulti.GetRelations1("van").Select(r => r.Item));
			// Once the last item is removed, GetItems2 is empty and GetItem2 returns null.
			pMulti.Remove(TRelation.Owner, "alice", "van");
			Assert.Empty(pMulti.GetItems2(TRelation.Owner, "alice"));
			Assert.Null(pMulti.GetItem2(TRelation.Owner, "alice"));
		}

		[Fact]
		public void LinkedIdObjectIdentifierProgressNode_PathsIdsAndProgress()
		{
			// A LinkedId is a path of ids; Depth counts the ids and LeafId is the last one.
			var pId = new LinkedId(1, 2, 3);
			Assert.Equal(("1/2/3", 3, 3), (pId.ToString(), pId.Depth, pId.LeafId));
			Assert.True(pId.StartsWith(new LinkedId(1, 2)) && !pId.StartsWith(new LinkedId(2)));
			// SubPath(1, 2) takes two ids starting at index 1, giving "2/3"; SubPath(2, 2) would
			// run past the end and throws.
			Assert.Equal("2/3", pId.SubPath(1, 2).ToString());
			Assert.Equal(new LinkedId(1, 2, 3, 4), new LinkedId(pId, 4));
			Assert.Equal("0/1/2/3", new LinkedId(0, pId).ToString());
			Assert.Throws<InvalidOperationException>(() => pId.SubPath(2, 2));
			// Sorting puts a path before its longer children and both before a later first id: 1,
			// 1/2, 2.
			Assert.Equal(new[] { "1", "1/2", "2" }, new SortedSet<LinkedId> { new LinkedId(2), new LinkedId(1, 2), new LinkedId(1) }.Select(i => i.ToString()));

			var pIdentifier = new ObjectIdentifier();
			int iUID = pIdentifier.GetUID("a", 1);
			// Without AllowJagged, a group with a different number of objects than the first group
			// is rejected.
			Assert.Throws<ArgumentException>(() => pIdentifier.GetUID("a"));
			Assert.True(pIdentifier.Remove(iUID));
			// A removed UID is not handed out again for the same objects.
			Assert.NotEqual(iUID, pIdentifier.GetUID("a", 1));
			pIdentifier.AllowJagged = true;
			Assert.Equal(new object[] { "b" }, pIdentifier.GetObjects(pIdentifier.GetUID("b")));

			var pParent = new ProgressNode(0, 10) { CurrentValue = 3, Message = "Copy" };
			var pChild = pParent.AddChild();
			pChild.CurrentValue = 50;
			// A child without a message of its own reports its parent's message.
			Assert.Equal("Copy", pChild.ProgressMessage());
			pChild.Message = "file.txt";
			// With a message of its own, the child's message is joined to the parent's by the
			// given separator.
			Assert.Equal("Copy / file.txt", pChild.ProgressMessage(" / "));
			pParent.RemoveChild(pChild);
			Assert.Null(pChild.Parent);
			// Summing children: each child counts by its own factor, whatever the parent's frame
			var pTotal = new ProgressNode(0, 10) { CurrentValue = 3 };
			pTotal.AddChild().CurrentValue = 50;
			pTotal.AddChild().CurrentValue = 150;
			Assert.Equal(75, pTotal.ProgressPercent(TProgressType.SummarizeChildren), 6);
		}

		[Fact]
		public void NaturalOrder_SortsNumbersByValue()
		{
			string[] pNames = { "item14", "item2", "Item1", "item22", "item4" };
			string[] pSorted = { "Item1", "item2", "item4", "item14", "item22" };
			Assert.Equal(pSorted, pNames.OrderBy(s => s, new NaturalOrderComparer()));
			Assert.Equal(pSorted, pNames.OrderByNatural(s => s.ToLowerInvariant()).Select(s => s));
			Assert.True("a9".CompareNatural("a10") < 0);
			Assert.True("a02".CompareNatural("a2") < 0);
			Assert.True("b1".CompareNatural("a2") > 0);
			Assert.Equal(0, "ABC1".CompareNatural("abc01".Substring(0, 3) + "1"));
			Assert.True("ABC1".CompareNatural("abc1", CultureInfo.InvariantCulture, CompareOptions.None) != 0);
			Assert.True("a".CompareNatural(null) < 0);
			Assert.Equal(new[] { "1", "12345678901", "12345678901a", "a1", "a1b" }, new[] { "a1b", "a1", "12345678901a", "12345678901", "1" }.OrderByNatural(s => s));
		}
	}
}
