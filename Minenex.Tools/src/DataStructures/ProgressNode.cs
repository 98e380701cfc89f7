/*
 * Builds a tree of progress counters, each with a min, a max and a current value clamped into that
 * range. ProgressFactor turns the current value into a 0..1 fraction in one of three ways: for the
 * node alone, mapped into its parent's current step, or as the average over its subtree.
 * ProgressPercent scales that fraction to 0..100. ProgressMessage joins messages from the node up
 * through its ancestors. AddChild links both ways, but the constructor taking a parent sets only
 * Parent, so such a node is not counted among the parent's Children.
 */
#region Using Directives

using System.Collections.Generic;

using Minenex.Tools;
using Minenex.Tools.Extensions;

#endregion

namespace Minenex.Tools.DataStructures
{
	public class ProgressNode
	{
		#region Member Variables
		
		private HashSet<ProgressNode> m_pChildren = new HashSet<ProgressNode>();
		private ProgressNode m_pParent;
		private int m_iMin;
		private int m_iMax;
		private int m_iCurrent;
		private string m_sMessage;
		
		#endregion
		#region Properties
		
		public ProgressNode Parent {
			get {
				return m_pParent;
			}
			private set {
				m_pParent = value;
			}
		}
		
		public IEnumerable<ProgressNode> Children {
			get {
				return m_pChildren;
			}
		}
		
		public bool IsLeaf {
			get {
				return m_pChildren.Count == 0;
			}
		}
		
		#endregion
		#region Constructor
		
		public ProgressNode(int iMin = 0, int iMax = 100) : this(null, iMin, iMax) {
		}
		
		public ProgressNode(ProgressNode pParent, int iMin = 0, int iMax = 100) {
			m_pParent = pParent;
			m_iMin = iMin;
			m_iMax = iMax;
		}
		
		#endregion
		#region Public Members
		
		public ProgressNode AddChild(int iMin = 0, int iMax = 100) {
			ProgressNode pNode = new ProgressNode(this, iMin, iMax);
			m_pChildren.Add(pNode);
			return pNode;
		}
		
		public void RemoveChild(ProgressNode pChild) {
			pChild.Parent = null;
			m_pChildren.Remove(pChild);
		}

		public int MaxValue {
			get {
				return m_iMax;
			}
		}

		public int MinValue {
			get {
				return m_iMin;
			}
		}

		public int CurrentValue {
			get {
				return m_iCurrent;
			}
			set {
				// Clamp is the extension from Minenex.Tools.Extensions; values outside the range
				// are stored as the nearest bound.
				m_iCurrent = value.Clamp(m_iMin, m_iMax);
			}
		}

		public string Message {
			get {
				return m_sMessage;
			}
			set {
				m_sMessage = value;
			}
		}
		
		public double ProgressFactor(TProgressType eType = TProgressType.Default) {
			// Summarize child progress?
			if (eType == TProgressType.SummarizeChildren) {
				if (IsLeaf)
					return ProgressFactor(TProgressType.Local);
				else {
					double dSum = 0;
					
					foreach (ProgressNode pChild in m_pChildren)
						dSum += pChild.ProgressFactor(TProgressType.SummarizeChildren);
					
					// Each child weighs the same whatever its range, so children at 1.0 and 0.0
					// average to 0.5.
					return dSum / m_pChildren.Count;
				}
			}
			
			// Calculate effective progress factor for child node
			double dProgress = ProgressOffset;
			
			// Is node having no parent?
			if (eType == TProgressType.Local || m_pParent == null)
				return dProgress;
			
			double dStartOffset = m_pParent.ProgressOffset;
			double dStepSize = m_pParent.ProgressStepSize;
			
			// Only the parent's own offset is used, not its mapped factor, so grandparents don't
			// shift the result. Example: parent 0..10 at 3 gives offset 0.3 and step 0.1, and
			// child 0..100 at 50 gives 0.5, so the result is 0.3 + 0.5 * 0.1 = 0.35.
			return dStartOffset + dProgress * dStepSize;
		}
		
		public double ProgressPercent(TProgressType eType = TProgressType.Default) {
			return (ProgressFactor(eType) * 100).Clamp(0d, 100d);
		}
		
		/// <summary>
		/// Each call moves one level up, and a level with an empty message is skipped but still
		/// used up. Example: a root "Import" with a child "File 2" gives "Import: File 2" with the
		/// defaults.
		/// </summary>
		public string ProgressMessage(string sSeparator = ": ", int iLevels = 2) {
			// Last level requested?
			if (iLevels == 1)
				return m_sMessage;
			
			if (m_pParent == null) {
				if (string.IsNullOrEmpty(m_sMessage))
					return string.Empty;
				else
					return m_sMessage;
			} else {
				if (string.IsNullOrEmpty(m_sMessage))
					return m_pParent.ProgressMessage(sSeparator, iLevels - 1);
				else
					return string.Format("{0}{1}{2}", m_pParent.ProgressMessage(sSeparator, iLevels - 1), sSeparator, m_sMessage);
			}
		}

		#endregion
		#region Private/Internal Members
		
		private double ProgressOffset {
			get {
				return ((double) m_iCurrent - m_iMin) / (m_iMax - (double) m_iMin);
			}
		}
		
		private double ProgressStepSize {
			get {
				return 1F / (m_iMax - (double) m_iMin);
			}
		}
		
		#endregion
	}
}
