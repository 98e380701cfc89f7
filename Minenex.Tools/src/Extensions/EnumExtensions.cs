/*
 * Converts enum values to integers and splits a value into the defined members whose bits it
 * contains. GetFlags(Enum) walks Enum.GetValues for the value's type, skips zero members and,
 * optionally, multi-bit ones, and yields each member fully covered by the value. The generic
 * overloads first check that T is that same enum type, then cast or format the results.
 * AreAllFlagsSet compares that list against the private list of all defined members.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools.Extensions
{
    public static class EnumExtensions
    {
        public static Int32 ToInt32(this Enum pEnum)
        {
            // Convert.ToInt32 throws OverflowException when the underlying value does not fit, for
            // example a long-based member above Int32.MaxValue.
            return Convert.ToInt32(pEnum);
        }
        public static Int64 ToInt64(this Enum pEnum)
        {
            return Convert.ToInt64(pEnum);
        }

        public static Boolean AreAllFlagsSet<T>(this Enum pEnum, Boolean bOneBitFlagsOnly = true)
            where T : struct
        {
            if (!typeof(T).IsEnum) throw new ArgumentException("Type must be enum");
            if (typeof(T) != pEnum.GetType()) throw new ArgumentException("Enum types does not match");

            // Starts with every defined nonzero member of T and removes each one found in pEnum,
            // so any leftover means a flag is unset. With Read = 1 and Write = 2, the value Read
            // alone leaves Write and gives false.
            HashSet<Enum> hsFlagsToTest = new HashSet<Enum>(GetFlags<T>(bOneBitFlagsOnly));

            foreach (Enum pFlag in pEnum.GetFlags(bOneBitFlagsOnly))
                hsFlagsToTest.Remove(pFlag);

            return hsFlagsToTest.IsEmpty() == true;
        }
        /// <summary>
        /// Applies the same filtering as GetFlags(Enum) but tests no value, so it lists all defined
        /// members.
        /// </summary>
        private static IEnumerable<Enum> GetFlags<T>(Boolean bOneBitFlagsOnly = false)
            where T : struct
        {
            if (!typeof(T).IsEnum) throw new ArgumentException("Type must be enum");

            foreach (Enum pValue in Enum.GetValues(typeof(T)))
            {
                Int64 iValue = pValue.ToInt64();
                if (iValue == 0) continue;

                if (bOneBitFlagsOnly && iValue.HasOneBitSet() == false)
                {
                    continue; // skip combined flag
                }
                yield return pValue;
            }
        }
        // can be Flags but not necessarily, as it checks the bits of the VALUE, not the type definition
        public static IEnumerable<T> GetFlags<T>(this Enum pEnum, Boolean bOneBitFlagsOnly = true)
            where T : struct
        {
            if (!typeof(T).IsEnum) throw new ArgumentException("Type must be enum");
            if (typeof(T) != pEnum.GetType()) throw new ArgumentException("Enum types does not match");

            // The double cast unboxes each Enum as T, which works only because the type check
            // above passed.
            return GetFlags(pEnum, bOneBitFlagsOnly).Select(x => (T)(Object)x);
        }
        public static IEnumerable<Enum> GetFlags(this Enum pEnum, Boolean bOneBitFlagsOnly = true)
        {
            Int64 iFlags = pEnum.ToInt64();

            foreach (Enum pValue in Enum.GetValues(pEnum.GetType()))
            {
                Int64 iValue = pValue.ToInt64();
                if (iValue == 0) continue;

                if (bOneBitFlagsOnly && iValue.HasOneBitSet() == false)
                {
                    continue; // skip combined flag
                }

                // A member counts only if all its bits are in the value. With Read = 1, Write = 2,
                // ReadWrite = 3 and bOneBitFlagsOnly false, value 3 yields all three members and
                // value 1 yields only Read. Members that share a value each appear.
                if ((iFlags & iValue) == iValue)
                    yield return pValue;
            }
        }
        public static String FlagsToString<T>(this Enum pEnum, Boolean bOneBitFlagsOnly = true, Func<T, String> pFormatter = null)
        {
            // T has no struct constraint here, so the enum check happens only at run time.
            if (!typeof(T).IsEnum) throw new ArgumentException("Type must be enum");
            if (typeof(T) != pEnum.GetType()) throw new ArgumentException("Enum types does not match");

            Enum[] arFlags = pEnum.GetFlags(bOneBitFlagsOnly).ToArray();
            return String.Join(", ", arFlags.Select(x => pFormatter != null ? pFormatter((T)(Object)x) : x.ToString()));
        }
        public static String FlagsToString(this Enum pEnum, Boolean bOneBitFlagsOnly = true, Func<Enum, String> pFormatter = null)
        {
            Enum[] arFlags = pEnum.GetFlags(bOneBitFlagsOnly).ToArray();
            // Names are joined with ", ", and a value with no matching members gives an empty
            // string.
            return String.Join(", ", arFlags.Select(x => pFormatter != null ? pFormatter(x) : x.ToString()));
        }
    }
}
