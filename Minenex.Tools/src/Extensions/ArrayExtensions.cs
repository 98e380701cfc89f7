/*
 * Provides array and text helpers: slicing with negative offsets and lengths, padding at either
 * end, appending, element type conversion, and a simple comma-separated format for writing values
 * and reading them back as string arrays or typed tuples. Every method that changes size builds a
 * new array, except the padding methods, which hand back the source itself when no padding is
 * needed. The typed CSV readers split text into lines on Environment.NewLine and into fields on a
 * comma with no quoting, then pass each chosen field to ToType. They are lazy iterators, so their
 * argument checks and row errors surface only when the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Minenex.Tools.Extensions
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Gives the element type of the array's runtime type, so an int[] held as Array yields
        /// typeof(int); a null array throws ArgumentNullException rather than a
        /// NullReferenceException.
        /// </summary>
        public static Type GetElementType(this Array pArray)
        {
            if (pArray == null) throw new ArgumentNullException("pArray");
            return pArray.GetType().GetElementType();
        }

        /// <summary>
        /// Lazily casts each element to T as it is enumerated; a value-type element unboxes only to
        /// its exact type, so a mismatch throws InvalidCastException at that element, not at the
        /// call.
        /// </summary>
        public static IEnumerable<T> GetElements<T>(this Array pArray)
        {
            foreach (object pItem in pArray)
                yield return (T)pItem;
        }

        /// <summary>
        /// Returns a new array holding a copy of a range; the offset and length are clamped to the
        /// array, so out-of-range values give a shorter or empty result instead of throwing, and a
        /// null array gives null.
        /// </summary>
        public static T[] Slice<T>(this T[] pArray, int iOffset, int iLength = int.MaxValue)
        {
            if (pArray == null)
                return null;

            // A negative length counts backwards from the offset: Slice(4, -2) on five items
            // becomes offset 2, length 2, giving the items at indexes 2 and 3.
            if (iLength < 0)
            {
                iOffset += iLength;
                iLength *= -1;
            }

            // A negative offset counts from the end, wrapping by the array length: with five
            // items, -2 gives 3, and -7 becomes -2 and then 3. Math.Max keeps the divisor at 1 for
            // an empty array, where any offset becomes 0.
            if (iOffset < 0)
            {
                iOffset %= Math.Max(pArray.Length, 1); // Modulo source array size
                iOffset = (pArray.Length + iOffset) % Math.Max(pArray.Length, 1); // Get position from end of pArray
            }

            // Clamping the offset to Length rather than Length - 1 lets an offset past the end
            // yield an empty array: Slice(7) on five items gives offset 5 and length 0. The
            // default length int.MaxValue is cut to the rest of the array, so Slice(-2) returns
            // the last two items.
            iOffset = Math.Min(pArray.Length, iOffset); // Maximum offset is last item
            iLength = Math.Min(pArray.Length - iOffset, iLength); // Maximum length is up to end of source array from offset

            T[] pTrimmedArray = new T[iLength];

            // Strip from start
            Array.Copy(pArray, iOffset, pTrimmedArray, 0, iLength);

            return pTrimmedArray;
        }

        /// <summary>
        /// Copies the items into a new array of the given element type and returns it as object.
        /// Array.Copy performs widening primitive conversions such as int to long and boxing into
        /// object, and throws when the element types are incompatible; a null source returns null.
        /// </summary>
        public static object Convert<T>(this T[] pArray, Type pTargetElementType)
        {
            if (pArray == null)
                return null;

            Array pNewTypedArray = Array.CreateInstance(pTargetElementType, pArray.Length);
            Array.Copy(pArray, pNewTypedArray, pArray.Length);

            return pNewTypedArray;
        }

        /// <summary>
        /// Returns an array of iTotalSize with pValue filling the front: {1, 2}.PadFirst(4, 9)
        /// gives {9, 9, 1, 2}. A target smaller than the source throws.
        /// </summary>
        public static T[] PadFirst<T>(this T[] pArray, int iTotalSize, T pValue = default(T))
        {
            if (pArray == null) throw new ArgumentNullException("pArray");
            if (pArray.Length > iTotalSize) throw new ArgumentException("New total size must be equal to or greater than source array size", "iTotalSize");

            int iPrependPads = iTotalSize - pArray.Length;
            // When the size already matches, the source instance itself is returned, not a copy,
            // so writes through the result change the caller's array.
            if (iPrependPads == 0)
                return pArray;

            T[] pNewArray = new T[iTotalSize];
            pArray.CopyTo(pNewArray, iPrependPads);

            for (int i = 0; i < iPrependPads; i++)
                pNewArray[i] = pValue;

            return pNewArray;
        }

        /// <summary>
        /// Pads at the end instead of the front: {1, 2}.PadLast(4) gives {1, 2, 0, 0} for int. An
        /// equal size again returns the source instance.
        /// </summary>
        public static T[] PadLast<T>(this T[] pArray, int iTotalSize, T pValue = default(T))
        {
            if (pArray == null) throw new ArgumentNullException("pArray");
            if (pArray.Length > iTotalSize) throw new ArgumentException("New total size must be equal to or greater than source array size", "iTotalSize");

            int iAppendPads = iTotalSize - pArray.Length;
            if (iAppendPads == 0)
                return pArray;

            T[] pNewArray = new T[iTotalSize];
            pArray.CopyTo(pNewArray, 0);

            for (int i = pArray.Length; i < iTotalSize; i++)
                pNewArray[i] = pValue;

            return pNewArray;
        }

        /// <summary>
        /// Joins the values with the delimiter, so {1, 2, 3} gives "1,2,3"; an empty sequence gives
        /// an empty string and a null one gives null. Values are written as they are, so a value
        /// containing the delimiter is not quoted or escaped.
        /// </summary>
        public static string ToCSV<T>(this IEnumerable<T> pValues, Func<T, string> pFormatter = null, string strDelimiter = ",")
        {
            if (pValues == null)
                return null;

            StringBuilder pData = new StringBuilder();
            int iItem = 0;

            foreach (var pValue in pValues)
            {
                // The delimiter goes before every item but the first, also after an item that
                // formats to an empty string.
                if (iItem++ > 0)
                    pData.Append(strDelimiter);

                // Without a formatter the value goes through StringBuilder.Append(object), which
                // writes its ToString() and nothing for null.
                if (pFormatter == null)
                    pData.Append(pValue);
                else
                    pData.Append(pFormatter(pValue));
            }

            return pData.ToString();
        }

        /// <summary>
        /// The text is split when enumeration starts, then each line's raw comma-separated fields
        /// are yielded as strings, with no conversion and no check on the column count.
        /// </summary>
        public static IEnumerable<string[]> FromCSV(this string sText)
        {
            // Lines are split on Environment.NewLine only, so text with other line endings stays
            // on one line; empty lines are kept here, unlike the typed overloads.
            foreach (string sLine in sText.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
                yield return sLine.Split(new[] { ',' }, StringSplitOptions.None);
        }

        /// <summary>
        /// Reads each non-empty line as a two-item tuple, converting the chosen fields with
        /// ToType&lt;C1&gt; and ToType&lt;C2&gt;. The overloads for three to seven columns repeat
        /// these steps with more tuple items.
        /// </summary>
        public static IEnumerable<Tuple<C1, C2>> FromCSV<C1, C2>(this string sText, IEnumerable<int> pSelectColumns = null)
        {
            // Duplicate column indexes are removed before counting, so {1, 1} fails here while {1,
            // 1, 2} passes as {1, 2}.
            if (pSelectColumns != null && pSelectColumns.Distinct().Count() != 2)
                throw new ArgumentOutOfRangeException("pSelectColumns", "Selected columns count doesn't match generic template count.");

            // The order of pSelectColumns sets the tuple order: {3, 0} fills Item1 from field 3
            // and Item2 from field 0. Without a selection the first columns are read in order.
            int[] pIndexes = pSelectColumns != null ? pSelectColumns.Distinct().ToArray() : new[] { 0, 1 };
            int iHighestIndex = pIndexes.Max();

            // Empty lines are skipped, but empty fields are kept, so a blank cell keeps its column.
            foreach (string sLine in sText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pFields = sLine.Split(new[] { ',' }, StringSplitOptions.None);
                // A row must reach the highest selected index; with columns {0, 4}, a line with
                // four fields throws and the message quotes that line.
                if (pFields.Length <= iHighestIndex)
                    throw new IndexOutOfRangeException(string.Format("Row item count must be at least {0}, is {1}: \"{2}\".", iHighestIndex, pFields.Length, sLine));

                yield return Tuple.Create(
                    pFields[pIndexes[0]].ToType<C1>(),
                    pFields[pIndexes[1]].ToType<C2>()
                ); 
            }
        }

        /// <summary>
        /// Same reading steps as the two-column overload, with three selected columns.
        /// </summary>
        public static IEnumerable<Tuple<C1, C2, C3>> FromCSV<C1, C2, C3>(this string sText, IEnumerable<int> pSelectColumns = null)
        {
            if (pSelectColumns != null && pSelectColumns.Distinct().Count() != 3)
                throw new ArgumentOutOfRangeException("pSelectColumns", "Selected columns count doesn't match generic template count.");

            int[] pIndexes = pSelectColumns != null ? pSelectColumns.Distinct().ToArray() : new[] { 0, 1, 2 };
            int iHighestIndex = pIndexes.Max();

            foreach (string sLine in sText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pFields = sLine.Split(new[] { ',' }, StringSplitOptions.None);
                if (pFields.Length <= iHighestIndex)
                    throw new IndexOutOfRangeException(string.Format("Row item count must be at least {0}, is {1}: \"{2}\".", iHighestIndex, pFields.Length, sLine));

                yield return Tuple.Create(
                    pFields[pIndexes[0]].ToType<C1>(),
                    pFields[pIndexes[1]].ToType<C2>(),
                    pFields[pIndexes[2]].ToType<C3>()
                );
            }
        }

        /// <summary>
        /// Same reading steps as the two-column overload, with four selected columns.
        /// </summary>
        public static IEnumerable<Tuple<C1, C2, C3, C4>> FromCSV<C1, C2, C3, C4>(this string sText, IEnumerable<int> pSelectColumns = null)
        {
            if (pSelectColumns != null && pSelectColumns.Distinct().Count() != 4)
                throw new ArgumentOutOfRangeException("pSelectColumns", "Selected columns count doesn't match generic template count.");

            int[] pIndexes = pSelectColumns != null ? pSelectColumns.Distinct().ToArray() : new[] { 0, 1, 2, 3 };
            int iHighestIndex = pIndexes.Max();

            foreach (string sLine in sText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pFields = sLine.Split(new[] { ',' }, StringSplitOptions.None);
                if (pFields.Length <= iHighestIndex)
                    throw new IndexOutOfRangeException(string.Format("Row item count must be at least {0}, is {1}: \"{2}\".", iHighestIndex, pFields.Length, sLine));

                yield return Tuple.Create(
                    pFields[pIndexes[0]].ToType<C1>(),
                    pFields[pIndexes[1]].ToType<C2>(),
                    pFields[pIndexes[2]].ToType<C3>(),
                    pFields[pIndexes[3]].ToType<C4>()
                ); 
            }
        }

        /// <summary>
        /// Same reading steps as the two-column overload, with five selected columns.
        /// </summary>
        public static IEnumerable<Tuple<C1, C2, C3, C4, C5>> FromCSV<C1, C2, C3, C4, C5>(this string sText, IEnumerable<int> pSelectColumns = null)
        {
            if (pSelectColumns != null && pSelectColumns.Distinct().Count() != 5)
                throw new ArgumentOutOfRangeException("pSelectColumns", "Selected columns count doesn't match generic template count.");

            int[] pIndexes = pSelectColumns != null ? pSelectColumns.Distinct().ToArray() : new[] { 0, 1, 2, 3, 4 };
            int iHighestIndex = pIndexes.Max();

            foreach (string sLine in sText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pFields = sLine.Split(new[] { ',' }, StringSplitOptions.None);
                if (pFields.Length <= iHighestIndex)
                    throw new IndexOutOfRangeException(string.Format("Row item count must be at least {0}, is {1}: \"{2}\".", iHighestIndex, pFields.Length, sLine));

                yield return Tuple.Create(
                    pFields[pIndexes[0]].ToType<C1>(),
                    pFields[pIndexes[1]].ToType<C2>(),
                    pFields[pIndexes[2]].ToType<C3>(),
                    pFields[pIndexes[3]].ToType<C4>(),
                    pFields[pIndexes[4]].ToType<C5>()
                ); 
            }
        }

        /// <summary>
        /// Same reading steps as the two-column overload, with six selected columns.
        /// </summary>
        public static IEnumerable<Tuple<C1, C2, C3, C4, C5, C6>> FromCSV<C1, C2, C3, C4, C5, C6>(this string sText, IEnumerable<int> pSelectColumns = null)
        {
            if (pSelectColumns != null && pSelectColumns.Distinct().Count() != 6)
                throw new ArgumentOutOfRangeException("pSelectColumns", "Selected columns count doesn't match generic template count.");

            int[] pIndexes = pSelectColumns != null ? pSelectColumns.Distinct().ToArray() : new[] { 0, 1, 2, 3, 4, 5 };
            int iHighestIndex = pIndexes.Max();

            foreach (string sLine in sText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pFields = sLine.Split(new[] { ',' }, StringSplitOptions.None);
                if (pFields.Length <= iHighestIndex)
                    throw new IndexOutOfRangeException(string.Format("Row item count must be at least {0}, is {1}: \"{2}\".", iHighestIndex, pFields.Length, sLine));

                yield return Tuple.Create(
                    pFields[pIndexes[0]].ToType<C1>(),
                    pFields[pIndexes[1]].ToType<C2>(),
                    pFields[pIndexes[2]].ToType<C3>(),
                    pFields[pIndexes[3]].ToType<C4>(),
                    pFields[pIndexes[4]].ToType<C5>(),
                    pFields[pIndexes[5]].ToType<C6>()
                ); 
            }
        }

        /// <summary>
        /// Same reading steps as the two-column overload, with seven selected columns.
        /// </summary>
        public static IEnumerable<Tuple<C1, C2, C3, C4, C5, C6, C7>> FromCSV<C1, C2, C3, C4, C5, C6, C7>(this string sText, IEnumerable<int> pSelectColumns = null)
        {
            if (pSelectColumns != null && pSelectColumns.Distinct().Count() != 7)
                throw new ArgumentOutOfRangeException("pSelectColumns", "Selected columns count doesn't match generic template count.");

            int[] pIndexes = pSelectColumns != null ? pSelectColumns.Distinct().ToArray() : new[] { 0, 1, 2, 3, 4, 5, 6 };
            int iHighestIndex = pIndexes.Max();

            foreach (string sLine in sText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pFields = sLine.Split(new[] { ',' }, StringSplitOptions.None);
                if (pFields.Length <= iHighestIndex)
                    throw new IndexOutOfRangeException(string.Format("Row item count must be at least {0}, is {1}: \"{2}\".", iHighestIndex, pFields.Length, sLine));

                yield return Tuple.Create(
                    pFields[pIndexes[0]].ToType<C1>(),
                    pFields[pIndexes[1]].ToType<C2>(),
                    pFields[pIndexes[2]].ToType<C3>(),
                    pFields[pIndexes[3]].ToType<C4>(),
                    pFields[pIndexes[4]].ToType<C5>(),
                    pFields[pIndexes[5]].ToType<C6>(),
                    pFields[pIndexes[6]].ToType<C7>()
                ); 
            }
        }

        /// <summary>
        /// Unlike the FromCSV readers, this builds the whole list before returning. Splitting an
        /// empty string yields one empty field, so "" gives a one-item list holding the result of
        /// converting "".
        /// </summary>
        public static IEnumerable<T> ToTypeList<T>(this string sData, char iSeparator = ',')
        {
            List<T> pData = new List<T>();
            foreach (string sValue in sData.Split(iSeparator))
                pData.Add(sValue.ToType<T>());

            return pData;
        }

        /// <summary>
        /// Returns a new array one item longer with pItem at the end; the source is not changed,
        /// and a null source gives null rather than throwing.
        /// </summary>
        public static T[] Append<T>(this T[] pSource, T pItem)
        {
            if (pSource == null)
                return null;

            var pList = new List<T>(pSource);
            pList.Add(pItem);

            // Return the generated T[]
            return pList.ToArray();
        }

        /// <summary>
        /// Returns a new array with pItems after the source items; a null or empty pItems still
        /// yields a fresh copy of the source, never the source instance.
        /// </summary>
        public static T[] Append<T>(this T[] pSource, T[] pItems)
        {
            if (pSource == null)
                return null;

            var pList = new List<T>(pSource);

            if (pItems == null)
                return pList.ToArray();

            if (pItems.Length == 0)
                return pList.ToArray();

            pList.AddRange(pItems);

            // Return the generated T[]
            return pList.ToArray();
        }
    }
}
