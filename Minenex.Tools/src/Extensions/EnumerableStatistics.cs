/*
 * Holds summary statistics for a sequence. Minimum, maximum and range are in the element type,
 * Mode is an array that can hold several values, and the rest are doubles.
 */
using System;

namespace Minenex.Tools.Extensions
{
    public struct EnumerableStatistics<T>
    {
        public int SampleSize;
        public T Minimum;
        public T Maximum;
        public T Range;
        public T[] Mode;
        public Double Mean;
        public Double Median;
        public Double Variance;
        public Double StandardDeviation;
        public Double StandardError;
        public Double RelativeStandardError;
    }
}
