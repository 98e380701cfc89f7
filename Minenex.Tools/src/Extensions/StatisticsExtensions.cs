/*
 * Computes descriptive statistics of a numeric sample. The sample is counted, then copied and
 * sorted once; the sorted copy gives median, minimum, maximum and range, and two more passes give
 * value counts for the mode, the mean, and the variance from which deviation and errors follow.
 * The selector overload projects items and delegates here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools.Extensions
{
	public static class StatisticsExtensions
	{
		public static EnumerableStatistics<OUT> GetStatistics<IN, OUT>(this IEnumerable<IN> pSample, Func<IN, OUT> pSelector)
			where OUT : struct, IComparable<OUT>
		{
			if (pSample == null)
				throw new ArgumentNullException("pSample");
			if (pSelector == null)
				throw new ArgumentNullException("pSelector");

			return pSample.Select(pSelector).GetStatistics<OUT>();
		}


		public static EnumerableStatistics<T> GetStatistics<T>(this IEnumerable<T> pSample)
			where T : struct, IComparable<T>
		{
			// The struct and IComparable constraints admit non-numeric types, so numeric types are
			// checked at runtime.
			if (!MathExtensions.IsNumeric(typeof(T)))
				throw new ArgumentException(string.Format("Type of sample items must be numeric: {0}.", typeof(T)));

			EnumerableStatistics<T> pValue = new EnumerableStatistics<T>();

			// Fill basic measurements
			pValue.SampleSize = pSample.Count();
			// An empty sample returns with only SampleSize set, before any division by the size.
			if (pValue.SampleSize == 0)
				return pValue;

			// Fill values which are simpler to compute without caching by sorting data
			List<T> pSortedSample = new List<T>(pSample);
			pSortedSample.Sort();

			// An even size averages the two middle items: for 1,3,5,7 the size 4 picks indices 1
			// and 2, giving (3+5)/2 = 4.
			if (pValue.SampleSize % 2 == 0)
				pValue.Median = Convert.ToDouble(MathExtensions.Add(pSortedSample[((pValue.SampleSize / 2) - 1)], pSortedSample[(pValue.SampleSize / 2)])) / 2;
			else
				pValue.Median = Convert.ToDouble(pSortedSample[(pValue.SampleSize / 2)]);

			pValue.Minimum = pSortedSample.First();
			pValue.Maximum = pSortedSample.Last();
			pValue.Range = MathExtensions.Subtract(pValue.Maximum, pValue.Minimum);

			// Fill values of which we need a cache while iterating the sample

			Dictionary<T, int> pValueCache = new Dictionary<T, int>();
			foreach (T fValue in pSortedSample)
			{
				if (!pValueCache.ContainsKey(fValue))
					pValueCache.Add(fValue, 0);
				++pValueCache[fValue];

				pValue.Mean += Convert.ToDouble(fValue);
			}

			int iMaxValueCount = pValueCache.Max(z => z.Value);
			// The mode is empty when no value repeats; ties keep every top-count value, so
			// 1,1,2,2,3 gives 1 and 2.
			if (iMaxValueCount > 1)
				pValue.Mode = pValueCache.Where(x => x.Value == iMaxValueCount).Select(y => y.Key).ToArray();
			else
				pValue.Mode = new T[0];

			pValue.Mean /= pValue.SampleSize;

			foreach (T fValue in pSortedSample)
				pValue.Variance += Math.Pow(Convert.ToDouble(fValue) - pValue.Mean, 2);
			// Dividing by the size, not size minus one: 2,4 has mean 3 and variance (1+1)/2 = 1.
			pValue.Variance /= pValue.SampleSize;
			pValue.StandardDeviation = Math.Sqrt(pValue.Variance);

			pValue.StandardError = pValue.StandardDeviation / Math.Sqrt(pValue.SampleSize);

			// A zero mean would divide by zero, so 100 is stored instead.
			if (pValue.Mean != 0)
				pValue.RelativeStandardError = (pValue.StandardError / pValue.Mean) * 100;
			else // would be infinite
				pValue.RelativeStandardError = 100;

			return pValue;
		}
	} // end class StatisticsExtensions
}
