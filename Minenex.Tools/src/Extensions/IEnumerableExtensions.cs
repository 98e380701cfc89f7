using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Minenex.Tools.Extensions
{
    /// <summary>
    /// Provides extensions for System.Collections.Generic.IEnumerable&lt;T&gt;
    /// </summary>
	public static class IEnumerableExtensions
	{
        /// <summary>
        /// Splits text into runs of digits and non-digits, for example "item14" becomes "item" and
        /// "14".
        /// </summary>
        private static readonly Regex Regex = new Regex(@"\d+|\D+", RegexOptions.Compiled | RegexOptions.Singleline);
        
        private static readonly AggregateComparer Comparer = new AggregateComparer();

        /// <summary>
        /// Order a stringset in human-sortable format, producing
        ///   item1 item2 item4 item14 item22
        /// instead of
        ///   item1 item14 item2 item22 item4
        /// </summary>
        /// <typeparam name="T">Any type</typeparam>
        /// <param name="source">The source stringset to order</param>
        /// <param name="selector">Function to get string value from an object</param>
        /// <returns>Source enumerable ordered in human-sensible string format</returns>
        public static IEnumerable<T> OrderByNatural<T>(this IEnumerable<T> source, Func<T, string> selector)
        {
            // Produce an enumerator of the regex split for each string
            // in the colleciton. This yields a number of aggregated string and int
            // components, for which we then create a comparison
            // The keys are arrays, built once per item, so the comparer can walk and count them
            // without running the regex again.
            Func<T, IEnumerable<IComparable>> naturalSortPermutation = (s) =>
                    (from System.Text.RegularExpressions.Match m in Regex.Matches(selector(s))
                    select char.IsDigit(m.Value[0]) ? (IComparable)System.Numerics.BigInteger.Parse(m.Value) : (IComparable)m.Value).ToArray();

            // Digit runs are parsed as BigInteger, so runs of any length compare by value.
            return source.OrderBy(naturalSortPermutation, Comparer);
        }

        /// <summary>
        /// Sort list of aggragated strings and ints by pairwise iteration until 
        /// a non-zero comparison result is yielded
        /// </summary>
        private class AggregateComparer : IComparer<IEnumerable<IComparable>>
        {
            public int Compare(IEnumerable<IComparable> x, IEnumerable<IComparable> y)
            {
                // A number and a text at the same position compare as text; when one key is the
                // start of the other, the shorter one comes first, so "a1" sorts before "a1b".
                return x.Zip(y, (a, b) => new { a, b })
                        .Select(pair => pair.a.GetType() == pair.b.GetType() ? pair.a.CompareTo(pair.b) : pair.a.ToString().CompareTo(pair.b.ToString()))
                        .Concat(new[] { x.Count().CompareTo(y.Count()) })
                        .FirstOrDefault(result => result != 0);
            }
        }

		/// <summary>
		/// Checks whether enumeration is empty.
		/// </summary>
		public static bool IsEmpty<T>(this IEnumerable<T> source)
		{
			if (source == null)
				throw new ArgumentNullException("source");

			// Only the first element is read, so lazy or endless sources are not enumerated fully.
			using (IEnumerator<T> pEnumerator = source.GetEnumerator())
			{
				if (pEnumerator.MoveNext())
					return false;
			}
			return true;
		}

		/// <summary>
		/// Apply an action on each item of the current enumeration
		/// </summary>
		public static void ForEach<T>(this IEnumerable<T> enumeration, Action<T> action)
		{
			foreach (T item in enumeration)
				action(item);
		}

		/// <summary>
		/// Converts the given object into a single-item enumeration
		/// </summary>
		public static IEnumerable<T> ToEnumerable<T>(this T pObject)
		{
			return new[] { pObject }; // Because it is an extension method, should work for any type 
		}

		/// <summary>
		/// Divides the sequence into packages of at most the given size.
		/// </summary>
		public static IEnumerable<IEnumerable<T>> DivideIntoParts<T>(this ICollection<T> source, int maxPartSize)
		{
			if (source == null)
				throw new ArgumentNullException("source");
			if (maxPartSize < 1)
				throw new ArgumentOutOfRangeException("maxPartSize", maxPartSize, "Part size must be at least one.");

			// For example 10 items with size 4 give parts of 4, 4 and 2; the parts are lazy and
			// read the source when iterated.
			for (int i = 0; i < source.Count; i += maxPartSize)
				yield return source.Skip(i).Take(maxPartSize);
		}
	} // end class IEnumerableExtensions
}
