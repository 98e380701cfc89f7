/*
 * Keeps links between items of two types, each link labelled with an enum relation, and indexes
 * them four ways. The indexes map (relation, item1) to one item2, map (relation, item2) to one
 * item1, and map each item to all its (relation, partner) entries. Items are keyed only by
 * GetHashCode and relations only by their integer value, so equal hash codes share entries. Add
 * writes all four indexes, and removals go through the virtual RemoveRelation. RelationMapMulti
 * lets one (relation, item1) hold a shared HashSet of item2 values, and keeps a single-item set
 * per link on the item1 side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools.DataStructures
{
    public class RelationMap<R1, R2>
    {
        #region Private

        /// <summary>
        /// Keyed by GetRelationHash(relation, item2); holds the item1 from the latest Add with that
        /// relation and item2.
        /// </summary>
        protected Dictionary<long, R1> m_pHashR1 = new Dictionary<long, R1>();
        /// <summary>
        /// Keyed by GetRelationHash(relation, item1). A second Add for the same item1 and relation
        /// overwrites the item2 stored here.
        /// </summary>
        protected Dictionary<long, R2> m_pHashR2 = new Dictionary<long, R2>();
        /// <summary>
        /// Keyed by an item1's hash code. Each set holds that item's links as (relation, item2)
        /// entries whose Id is the relation hash of the item2.
        /// </summary>
        protected Dictionary<int, HashSet<ItemRelation<R2>>> m_pRelationsByR1 = new Dictionary<int, HashSet<ItemRelation<R2>>>();
        /// <summary>
        /// Mirror of the index above: keyed by an item2's hash code, with entries whose Id is the
        /// relation hash of the item1.
        /// </summary>
        protected Dictionary<int, HashSet<ItemRelation<R1>>> m_pRelationsByR2 = new Dictionary<int, HashSet<ItemRelation<R1>>>();

        #endregion
        #region Public

        public RelationMap()
        {
        }

        public void Clear()
        {
            m_pHashR1.Clear();
            m_pHashR2.Clear();
            m_pRelationsByR1.Clear();
            m_pRelationsByR2.Clear();
        }

        public bool Add(Enum eRelation, R1 pItem1, R2 pItem2)
        {
            //hash of relation from R1 to R2 and reverse (item1 always identified as item1)
            var iHashR1 = GetRelationHash(eRelation, pItem1);
            m_pHashR2[iHashR1] = pItem2;
            var iHashR2 = GetRelationHash(eRelation, pItem2);
            m_pHashR1[iHashR2] = pItem1;

            //relation from R1 to his R2 (items relative to R1)
            var iR1 = GetItemId(pItem1);
            // The set for an item is created on its first Add and reused by later Adds for the
            // same item.
            if (!m_pRelationsByR1.ContainsKey(iR1)) m_pRelationsByR1[iR1] = new HashSet<ItemRelation<R2>>(new ItemRelation<R2>());
            var pR2 = NewItemRelation2(eRelation, pItem2); //you need to store item relations from r2 to r1 because R1 is identified irrespective of relation while R2 need to hold the relation data
            m_pRelationsByR1[iR1].Add(pR2);

            //relation from R2 to his R1 (items relative to R2)
            var iR2 = GetItemId(pItem2);
            if (!m_pRelationsByR2.ContainsKey(iR2)) m_pRelationsByR2[iR2] = new HashSet<ItemRelation<R1>>(new ItemRelation<R1>());
            var pR1 = NewItemRelation1(eRelation, pItem1);
            m_pRelationsByR2[iR2].Add(pR1);

            return true;
        }

        public bool RemoveItem1(Enum eRelation, R1 pItem1)
        {
            var iItem1 = GetItemId(pItem1);
            HashSet<ItemRelation<R2>> pItemRelations2;
            if (!m_pRelationsByR1.TryGetValue(iItem1, out pItemRelations2)) return false;

            var bSuccess = true;
            // ToArray takes a copy because RemoveRelation deletes from this same set and may drop
            // the set from the dictionary.
            foreach (var pRelation2 in pItemRelations2.ToArray())
                if (pRelation2.Relation.CompareTo(eRelation) == 0) bSuccess &= RemoveRelation(pRelation2.Relation, pItem1, pRelation2.Item);
            // Both RemoveRelation bodies return true, so in practice this is false only when
            // pItem1 has no entry.
            return bSuccess;
        }

        public bool RemoveItem1(R1 pItem1)
        {
            var iItem1 = GetItemId(pItem1);
            HashSet<ItemRelation<R2>> pItemRelations2;
            if (!m_pRelationsByR1.TryGetValue(iItem1, out pItemRelations2)) return false;

            var bSuccess = true;
            foreach (var pRelation2 in pItemRelations2.ToArray()) bSuccess &= RemoveRelation(pRelation2.Relation, pItem1, pRelation2.Item);
            // Removing a key that RemoveRelation already dropped is harmless; Dictionary.Remove
            // just returns false.
            m_pRelationsByR1.Remove(iItem1);
            return bSuccess;
        }

        public bool RemoveItem2(Enum eRelation, R2 pItem2)
        {
            var iItem2 = GetItemId(pItem2);
            HashSet<ItemRelation<R1>> pItemRelations1;
            if (!m_pRelationsByR2.TryGetValue(iItem2, out pItemRelations1)) return false;
            var bSuccess = true;
            foreach (var pRelation in pItemRelations1.ToArray())
                if (pRelation.Relation.CompareTo(eRelation) == 0) bSuccess &= RemoveRelation(pRelation.Relation, pRelation.Item, pItem2);
            return bSuccess;
        }

        public bool RemoveItem2(R2 pItem2)
        {
            var iItem2 = GetItemId(pItem2);
            HashSet<ItemRelation<R1>> pItemRelations1;
            if (!m_pRelationsByR2.TryGetValue(iItem2, out pItemRelations1)) return false;

            var bSuccess = true;
            foreach (var pRelation in pItemRelations1.ToArray()) bSuccess &= RemoveRelation(pRelation.Relation, pRelation.Item, pItem2);
            m_pRelationsByR2.Remove(iItem2);
            return bSuccess;
        }

        public R1 GetItem1(Enum eRelation, R2 pItem2)
        {
            long iHash = GetRelationHash(eRelation, pItem2);
            R1 pItem;
            if (m_pHashR1.TryGetValue(iHash, out pItem)) return pItem;
            // Without a match this returns default(R1), which is null for reference types and
            // cannot be told apart from a stored default.
            return default(R1);
        }

        public R2 GetItem2(Enum eRelation, R1 pItem1)
        {
            long iHash = GetRelationHash(eRelation, pItem1);
            R2 pItem;
            if (m_pHashR2.TryGetValue(iHash, out pItem)) return pItem;
            return default(R2);
        }

        public ItemRelation<R1>[] GetRelations1(R2 pItem2)
        {
            var iItem2 = GetItemId(pItem2);
            HashSet<ItemRelation<R1>> pItemRelations;
            // Returns a copy, so callers may remove links while walking the result.
            if (m_pRelationsByR2.TryGetValue(iItem2, out pItemRelations)) return pItemRelations.ToArray();
            return new ItemRelation<R1>[0];
        }

        public ItemRelation<R2>[] GetRelations2(R1 pItem1)
        {
            var iItem1 = GetItemId(pItem1);
            HashSet<ItemRelation<R2>> pItemRelations2;
            if (m_pRelationsByR1.TryGetValue(iItem1, out pItemRelations2)) return pItemRelations2.ToArray();
            return new ItemRelation<R2>[0];
        }

        public static ItemRelation<R1> NewItemRelation1(Enum eRelation, R1 pItem1)
        {
            var iHash1 = GetRelationHash(eRelation, pItem1);
            // The Id is the relation hash of the item itself, which is what RemoveRelation matches
            // on.
            return new ItemRelation<R1>(iHash1, eRelation, pItem1);
        }

        public static ItemRelation<R2> NewItemRelation2(Enum eRelation, R2 pItem2)
        {
            var iHash2 = GetRelationHash(eRelation, pItem2);
            return new ItemRelation<R2>(iHash2, eRelation, pItem2);
        }

        #endregion
        #region Protected

        protected virtual bool RemoveRelation(Enum eRelation, R1 pItem1, R2 pItem2)
        {
            var iItem1 = GetItemId(pItem1);
            var iItem2 = GetItemId(pItem2);

            var iHashR1 = GetRelationHash(eRelation, pItem1);
            var iHashR2 = GetRelationHash(eRelation, pItem2);
            // Each lookup is cleared only if it still names this exact pair, so an entry that a
            // later Add pointed at another partner survives. The unqualified Equals is
            // object.Equals, which handles nulls.
            if (Equals(GetItem1(eRelation, pItem2), pItem1)) m_pHashR1.Remove(iHashR2);
            if (Equals(GetItem2(eRelation, pItem1), pItem2)) m_pHashR2.Remove(iHashR1);

            // Entries are gathered first and deleted after the loop, because neither the
            // dictionary nor its sets may change while they are being enumerated.
            var pRemoveR2 = new HashSet<int>();
            foreach (var pPair in m_pRelationsByR2)
            {
                var pRemoveR1 = new HashSet<ItemRelation<R1>>();
                foreach (var pItemRelation in pPair.Value)
                    if (pPair.Key == iItem2 && pItemRelation.Id == iHashR1) pRemoveR1.Add(pItemRelation);
                foreach (var pItemRelation in pRemoveR1) pPair.Value.Remove(pItemRelation);
                if (pPair.Value.Count == 0) pRemoveR2.Add(pPair.Key);
            }
            foreach (var iR2 in pRemoveR2) m_pRelationsByR2.Remove(iR2);

            // pRemoveR2 is reused here to collect item1 keys.
            pRemoveR2 = new HashSet<int>();
            foreach (var pPair in m_pRelationsByR1)
            {
                var pRemoveR1 = new HashSet<ItemRelation<R2>>();
                foreach (var pItemRelation in pPair.Value)
                    if (pPair.Key == iItem1 && pItemRelation.Id == iHashR2) pRemoveR1.Add(pItemRelation);
                foreach (var pItemRelation in pRemoveR1) pPair.Value.Remove(pItemRelation);
                if (pPair.Value.Count == 0) pRemoveR2.Add(pPair.Key);
            }
            foreach (var iR1 in pRemoveR2) m_pRelationsByR1.Remove(iR1);

            return true;
        }

        public static long GetRelationHash(Enum eRelation, object pItem)
        {
            return GetRelationId(eRelation, GetItemId(pItem));
        }

        public static long GetRelationId(Enum eRelation, int iItemId)
        {
            // Example: item hash 5 with a relation whose integer value is 2 gives 5 + 2 ×
            // 2147483647 = 4294967299. Relations from different enum types that share a number
            // produce the same key.
            return iItemId + (long)int.MaxValue * Convert.ToInt32(eRelation);
        }

        public static int GetItemId(object pItem)
        {
            // A null item makes this throw NullReferenceException.
            return pItem.GetHashCode();
        }

        #endregion
    }

    public class RelationMapMulti<R1, R2> : RelationMap<R1, HashSet<R2>>
    {
        #region Public

        public RelationMapMulti() : base() { }

        /// <summary>
        /// new hides the base Add rather than overriding it, so a caller holding the object as
        /// RelationMap&lt;R1, HashSet&lt;R2&gt;&gt; reaches the base version.
        /// </summary>
        public new bool Add(Enum eRelation, R1 pItem1, R2 pItem2)
        {
            //hash of relation from R1 to R2 and reverse (item1 always identified as item1)
            HashSet<R2> pItem2Set;
            var iHashR1 = GetRelationHash(eRelation, pItem1);
            // There is one shared set per (relation, item1), created on the first Add; later Adds
            // put item2 into it.
            if (!m_pHashR2.TryGetValue(iHashR1, out pItem2Set)) m_pHashR2[iHashR1] = pItem2Set = new HashSet<R2>();
            pItem2Set.Add(pItem2);
            var iHashR2 = GetRelationHash(eRelation, pItem2);
            // The latest Add wins here, so the reverse lookup names only one item1 per (relation,
            // item2).
            m_pHashR1[iHashR2] = pItem1;

            //relation from R1 to his R2 (items relative to R1)
            var iR1 = GetItemId(pItem1);
            if (!m_pRelationsByR1.ContainsKey(iR1)) m_pRelationsByR1[iR1] = new HashSet<ItemRelation<HashSet<R2>>>();
            var pR2 = NewItemRelation2(eRelation, new HashSet<R2> { pItem2 }); //you need to store item relations from r2 to r1 because R1 is identified irrespective of relation while R2 need to hold the relation data
            m_pRelationsByR1[iR1].Add(pR2);

            //relation from R2 to his R1 (items relative to R2)
            var iR2 = GetItemId(pItem2Set);
            if (!m_pRelationsByR2.ContainsKey(iR2)) m_pRelationsByR2[iR2] = new HashSet<ItemRelation<R1>>(new ItemRelation<R1>());
            var pR1 = NewItemRelation1(eRelation, pItem1);
            m_pRelationsByR2[iR2].Add(pR1);

            return true;
        }

        public bool Remove(Enum eRelation, R1 pItem1, R2 pItem2)
        {
            var bSuccess = true;
            HashSet<R2> pItem2Set;
            var iHashR1 = GetRelationHash(eRelation, pItem1);
            // A miss only turns the result false; the remaining steps still run.
            if (!m_pHashR2.TryGetValue(iHashR1, out pItem2Set)) bSuccess = false;
            else if (!pItem2Set.Remove(pItem2)) bSuccess = false;
            var iHashR2 = GetRelationHash(eRelation, pItem2);
            // The reverse entry is removed whether or not it names pItem1.
            if (!m_pHashR1.Remove(iHashR2)) bSuccess = false;

            //relation from R1 to his R2 (items relative to R1)
            int iR1 = GetItemId(pItem1);
            HashSet<ItemRelation<HashSet<R2>>> pItem2SetRelations;
            if (m_pRelationsByR1.TryGetValue(iR1, out pItem2SetRelations))
            {
                var pRemoveItem2Relations = new HashSet<ItemRelation<HashSet<R2>>>();
                var bFound = false;
                foreach (var pItemRelation in pItem2SetRelations)
                {
                    if (pItemRelation.Relation.CompareTo(eRelation) != 0) continue;
                    // Each single-item set with this relation loses pItem2. Sets emptied this way
                    // are collected and dropped after the loop.
                    if (pItemRelation.Item.Remove(pItem2)) bFound = true;
                    if (pItemRelation.Item.Count == 0) pRemoveItem2Relations.Add(pItemRelation);
                }
                foreach (var pItemRelation in pRemoveItem2Relations) pItem2SetRelations.Remove(pItemRelation);
                if (!bFound) bSuccess = false;
            }
            else bSuccess = false;

            //relation from R2 to his R1 (items relative to R2), dropped once the set is empty
            if (pItem2Set != null && pItem2Set.Count == 0)
            {
                // Only once no item2 remains for (relation, pItem1) does the shared set leave
                // m_pHashR2 and pItem1's link leave the set-side index. The key in
                // m_pRelationsByR2 stays until RemoveItem2 clears it.
                m_pHashR2.Remove(iHashR1);
                int iR2 = GetItemId(pItem2Set);
                HashSet<ItemRelation<R1>> pItem1Relations;
                if (m_pRelationsByR2.TryGetValue(iR2, out pItem1Relations))
                {
                    var pRemoveItem1Relations = new HashSet<ItemRelation<R1>>();
                    foreach (var pItemRelation in pItem1Relations)
                    {
                        if (pItemRelation.Relation.CompareTo(eRelation) != 0) continue;
                        if (!pItemRelation.Item.Equals(pItem1)) continue;
                        pRemoveItem1Relations.Add(pItemRelation);
                    }
                    foreach (var pItemRelation in pRemoveItem1Relations) pItem1Relations.Remove(pItemRelation);
                }
                else bSuccess = false;
            }

            return bSuccess;
        }

        public bool RemoveItem2(Enum eRelation, R2 pItem2)
        {
            var bSuccess = true;
            var pRelatedItem2 = new HashSet<HashSet<R2>>();
            // The shared sets holding pItem2 are found by scanning all of m_pHashR2. Because the
            // argument is a HashSet<R2>, GetRelations1 here resolves to the base overload and
            // reads each set's item1 links.
            foreach (var pItem2Set in GetRealItem2(pItem2))
                foreach (var pRelation1 in GetRelations1(pItem2Set))
                    if (pRelation1.Relation.CompareTo(eRelation) == 0)
                    {
                        Remove(pRelation1.Relation, pRelation1.Item, pItem2);
                        // Sets emptied by Remove are collected so that their leftover
                        // m_pRelationsByR2 key can be removed once the loop ends.
                        if (pItem2Set.Count == 0) pRelatedItem2.Add(pItem2Set);
                    }
            // Calls the base overload with the emptied set object, which drops its entry by the
            // set's own hash.
            foreach (var pItem2Set in pRelatedItem2) RemoveItem2(pItem2Set);
            return bSuccess;
        }

        public new bool RemoveItem2(R2 pItem2)
        {
            var bSuccess = true;
            var pRelatedItem2 = new HashSet<HashSet<R2>>();
            foreach (var pItem2Set in GetRealItem2(pItem2))
                foreach (var pRelation1 in GetRelations1(pItem2Set))
                {
                    // Every relation is removed here, not only one kind.
                    Remove(pRelation1.Relation, pRelation1.Item, pItem2);
                    if (pItem2Set.Count == 0) pRelatedItem2.Add(pItem2Set);
                }
            // As in the overload above, the base RemoveItem2 clears each emptied set's key.
            foreach (var pItem2Set in pRelatedItem2) RemoveItem2(pItem2Set);
            return bSuccess;
        }

        public new ItemRelation<R1>[] GetRelations1(R2 pItem2)
        {
            var pDictionary = new Dictionary<long, ItemRelation<R1>>();
            foreach (var pItem2Set in GetRealItem2(pItem2))
                foreach (var pRelation in GetRelations1(pItem2Set)) pDictionary[pRelation.Id] = pRelation;
            return pDictionary.Values.ToArray();
        }

        public R2[] GetItems2(Enum eRelation, R1 pItem1)
        {
            HashSet<R2> pItem2Set = GetItem2(eRelation, pItem1);
            // A missing pair gives null from GetItem2, and that null becomes an empty array here.
            if (pItem2Set == null) return new HashSet<R2>().ToArray();
            return pItem2Set.ToArray();
        }

        #endregion
        #region Protected

        /// <summary>
        /// The R1 side holds single-item sets, not the shared set, so a relation removed through
        /// the base class is removed item by item.
        /// </summary>
        protected override bool RemoveRelation(Enum eRelation, R1 pItem1, HashSet<R2> pItem2)
        {
            // ToArray copies the set first, because Remove takes the item out of this same
            // single-item set.
            foreach (var pItem in pItem2.ToArray()) Remove(eRelation, pItem1, pItem);
            return true;
        }

        #endregion
        #region Private

        private long[] GetRealIdItem2(R2 pItem2)
        {
            var pRelatedId = new HashSet<long>();
            foreach (var pPair in m_pHashR2)
            {
                // Collects every m_pHashR2 key whose shared set contains pItem2.
                if (pPair.Value.Contains(pItem2)) pRelatedId.Add(pPair.Key);
            }
            return pRelatedId.ToArray();
        }

        private HashSet<R2>[] GetRealItem2(R2 pItem2)
        {
            var pRelatedItem2 = new HashSet<HashSet<R2>>();
            foreach (var pItemSet in m_pHashR2.Values)
            {
                // A linear scan over all shared sets. The outer HashSet compares sets by
                // reference, so each set is listed once.
                if (pItemSet.Contains(pItem2)) pRelatedItem2.Add(pItemSet);
            }
            return pRelatedItem2.ToArray();
        }

        #endregion
    }
}
