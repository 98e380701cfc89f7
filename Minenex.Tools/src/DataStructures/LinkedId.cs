/*
 * Immutable path of integers, stored as a chain of nodes; each node holds one value, the depth of
 * the path from that node down, and the next node. The text form joins the values with "/", and
 * equality, hashing and ordering all work on that text, so two chains with the same values are
 * equal. StartsWith and SubPath walk the chain recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools.DataStructures
{
    public class LinkedId
        : IComparable<LinkedId>, IEqualityComparer<LinkedId>
    {
        private readonly int m_iValue;
        private readonly int m_iDepth;

        private readonly LinkedId m_pChild;

        private readonly string m_sDelimiter = "/";

        /// <summary>
        /// Builds the parent's path followed by pId by copying the parent's values down the chain.
        /// Parent 1/2 with pId {3} gives value 1, a child built from 2 and {3}, and depth 3, with
        /// text "1/2/3".
        /// </summary>
        public LinkedId(LinkedId pParent, params int[] pId)
        {
            if (pParent == null)
                throw new ArgumentNullException("pParent");
            if (pId == null)
                throw new ArgumentNullException("pId");
            if (pId.Length == 0)
                throw new ArgumentException("pId");

            m_iValue = pParent.Id;
            m_iDepth = pParent.Depth + pId.Length;

            if (pParent.Depth > 1)
            {
                m_pChild = new LinkedId(pParent.Child, pId);
            }
            else if (pId.Length != 0)
            {
                m_pChild = new LinkedId(pId);
            }
        }

        /// <summary>
        /// Creates one node per value: {4,5,6} gives 4 followed by 5/6, with depth 3.
        /// </summary>
        public LinkedId(params int[] pId)
        {
            if (pId == null)
                throw new ArgumentNullException("pId");
            if (pId.Length == 0)
                throw new ArgumentException("pId");

            m_iValue = pId[0];
            m_iDepth = pId.Length;

            if (pId.Length > 1)
                m_pChild = new LinkedId(pId.Skip(1).ToArray());
        }

        /// <summary>
        /// Puts iId in front of pChild without copying pChild; a null child gives a single node.
        /// </summary>
        public LinkedId(int iId, LinkedId pChild)
        {
            m_iValue = iId;
            m_iDepth = 1;

            if (pChild != null)
                m_iDepth += pChild.Depth;

            m_pChild = pChild;
        }

        public int Id
        {
            get { return m_iValue; }
        }

        public LinkedId Child
        {
            get { return m_pChild; }
        }

        public int Depth
        {
            get { return m_iDepth; }
        }

        /// <summary>
        /// The last value in the chain: for 1/2/3 it returns 3.
        /// </summary>
        public int LeafId
        {
            get
            {
                if (m_pChild == null)
                    return m_iValue;
                return m_pChild.LeafId;
            }
        }

        /// <summary>
        /// True when pSubPath's values match this path from its start: 1/2/3 starts with 1/2, but
        /// not with 2 or with 1/2/3/4.
        /// </summary>
        public bool StartsWith(LinkedId pSubPath)
        {
            if (m_iValue != pSubPath.Id)
                return false;

            if (pSubPath.Child == null)
                return true;

            if (m_pChild == null)
                return false;

            return m_pChild.StartsWith(pSubPath.Child);
        }

        /// <summary>
        /// Skips iOffset nodes, then copies iLength values into new nodes: SubPath(1, 2) on 1/2/3
        /// gives 2/3. Asking for values past the end throws.
        /// </summary>
        public LinkedId SubPath(int iOffset, int iLength)
        {
            if (iLength <= 0)
                throw new InvalidOperationException("Attempt to retrieve sub path of LinkedId with length zero");

            if (iOffset > 0)
            {
                if(m_pChild == null)
                    throw new InvalidOperationException("Attempt to offset into sub path of LinkedId where no child exists");
                return m_pChild.SubPath(iOffset - 1, iLength);
            }

            if (iLength == 1)
                return new LinkedId(m_iValue, null);

            if(m_pChild == null)
                throw new InvalidOperationException("Attempt to retrieve sub path of LinkedId where no child exists");
            return new LinkedId(m_iValue, m_pChild.SubPath(0, iLength - 1));

        }

        /// <summary>
        /// Compares the text forms ordinally, so 1/10 sorts before 1/2 because '1' comes before
        /// '2'.
        /// </summary>
        int IComparable<LinkedId>.CompareTo(LinkedId x)
        {
            return string.CompareOrdinal(ToString(), x.ToString());
          }

        public bool Equals(LinkedId x, LinkedId y)
        {
            return x.ToString() == y.ToString();
        }

        public int GetHashCode(LinkedId x)
        {
            return x.GetHashCode();
        }

        /// <summary>
        /// Hashes the text form, which keeps hashing consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        /// <summary>
        /// Compares with x.ToString(), so any object whose text equals this path's text counts as
        /// equal.
        /// </summary>
        public override bool Equals(object x)
        {
            return ToString() == x.ToString();
        }

        public override string ToString()
        {
            if (m_iDepth == 0)
                return string.Empty;

            if (m_pChild == null)
                return m_iValue.ToString();

            return string.Format("{0}{1}{2}", m_iValue, m_sDelimiter, m_pChild.ToString());
        }
    }
}
