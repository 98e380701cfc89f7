using System;
using System.Collections.Generic;

namespace Minenex.Tools.Extensions
{
	/// <summary>
	/// Provides extensions for System.Collections.Generic.List&lt;T&gt;
	/// </summary>
	public static class ListExtensions
	{
		/// <summary>
		/// Remove and return all values within the list.
		/// </summary>
		public static IEnumerable<T> PopValues<T>(this List<T> pList)
		{
			if (pList == null)
				throw new ArgumentNullException("pList");

			// The copy is taken before Clear so the returned values survive it.
			ICollection<T> pValues = pList.ToArray();
			pList.Clear();
			return pValues;
		}

		/// <summary>
		/// Remove and return all values within the list matching the given selector.
		/// </summary>
		public static IEnumerable<T> PopValues<T>(this List<T> pList, Func<T, bool> pSelector)
		{
			if (pList == null)
				throw new ArgumentNullException("pList");
			if (pSelector == null)
				throw new ArgumentNullException("pSelector");

			// The list is walked backwards so RemoveAt does not shift unvisited items; the stack
			// returns them in original order.
			Stack<T> pRemoved = new Stack<T>();
			int iIndex = pList.Count - 1;

			while (iIndex >= 0)
			{
				if (!pSelector(pList[iIndex]))
				{
					--iIndex;
					continue;
				}

				pRemoved.Push(pList[iIndex]);
				pList.RemoveAt(iIndex);
				--iIndex;
			}
			return pRemoved;

		}
	} // end class ListExtensions
}
