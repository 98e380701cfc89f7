/*
 * Provides generic arithmetic, clamping and tolerance comparison over the eleven built-in numeric
 * value types held in the numeric-type set. Each arithmetic method tests typeof(T) against those
 * types in turn. On a match it boxes both operands to object and unboxes them as that type, so the
 * built-in operator can be applied, then boxes the result back to T. Any other type reaches the
 * method's final throw. The tolerance overload of CompareTo uses Add and Subtract to build a band
 * around the value, sets each edge to the type's limit where stepping would leave the range, and
 * reports where the other value falls against that band.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace Minenex.Tools.Extensions {
	public static class MathExtensions {
        /// <summary>
        /// Holds exactly the types that Add, Subtract, Multiply, Divide and the tolerance CompareTo
        /// handle. Char, bool and other structs are absent, so IsNumeric reports false for them and
        /// the arithmetic methods throw for them.
        /// </summary>
        private static readonly HashSet<Type> m_pNumericTypes = new HashSet<Type>(new[] { typeof(byte), typeof(decimal), typeof(double), typeof(Int16), typeof(Int32), typeof(Int64), typeof(SByte), typeof(Single), typeof(UInt16), typeof(UInt32), typeof(UInt64) });

        /// <summary>
        /// Returns the same set instance that IsNumeric queries, typed as a sequence.
        /// </summary>
        public static IEnumerable<Type> NumericTypes {
            get { return m_pNumericTypes; }
        }

        /// <summary>
        /// Matches the exact type only, so an enum type or Nullable&lt;int&gt; returns false even
        /// though its underlying type is numeric.
        /// </summary>
        public static bool IsNumeric(this Type pType) {
            return m_pNumericTypes.Contains(pType);
        }

        /// <summary>
        /// Generic form of the Type overload. Any struct satisfies the constraint, so bool or a
        /// user struct compiles and yields false.
        /// </summary>
        public static bool IsNumeric<T>() where T : struct {
            return m_pNumericTypes.Contains(typeof(T));
        }

        /// <summary>
        /// C# promotes byte, Int16, SByte and UInt16 to int, so the sum is cast back inside
        /// checked. For example, 200 + 100 as bytes gives int 300, and the checked cast throws
        /// OverflowException instead of wrapping to 44. Int32, Int64, UInt32 and UInt64 overflow in
        /// the checked addition itself. Double and Single are unchecked and reach infinity on
        /// overflow, while decimal throws OverflowException on its own.
        /// </summary>
        public static T Add<T>(this T iLeft, T iRight) where T : struct {
            if(typeof(T) == typeof(byte)) return (T)(object)checked((byte)((byte)((object)iLeft) + (byte)((object)iRight)));
            if(typeof(T) == typeof(decimal)) return (T)(object)((decimal)((object)iLeft) + (decimal)((object)iRight));
            if(typeof(T) == typeof(double)) return (T)(object)((double)((object)iLeft) + (double)((object)iRight));
            if(typeof(T) == typeof(Int16)) return (T)(object)checked((Int16)((Int16)((object)iLeft) + (Int16)((object)iRight)));
            if(typeof(T) == typeof(Int32)) return (T)(object)checked((Int32)((object)iLeft) + (Int32)((object)iRight));
            if(typeof(T) == typeof(Int64)) return (T)(object)checked((Int64)((object)iLeft) + (Int64)((object)iRight));
            if(typeof(T) == typeof(SByte)) return (T)(object)checked((SByte)((SByte)((object)iLeft) + (SByte)((object)iRight)));
            if(typeof(T) == typeof(Single)) return (T)(object)((Single)((object)iLeft) + (Single)((object)iRight));
            if(typeof(T) == typeof(UInt16)) return (T)(object)checked((UInt16)((UInt16)((object)iLeft) + (UInt16)((object)iRight)));
            if(typeof(T) == typeof(UInt32)) return (T)(object)checked((UInt32)((object)iLeft) + (UInt32)((object)iRight));
            if(typeof(T) == typeof(UInt64)) return (T)(object)checked((UInt64)((object)iLeft) + (UInt64)((object)iRight));
            // Reached for any T not matched above, for example char or a user-defined struct.
            throw new ArithmeticException(string.Format("Unable to perform add arithmetic of type: {0}.", typeof(T)));
        }

        /// <summary>
        /// Uses the same dispatch as Add. For unsigned types, a result below zero throws: 3 - 5 as
        /// byte gives int -2, and the checked cast back to byte throws OverflowException.
        /// </summary>
        public static T Subtract<T>(this T iLeft, T iRight) where T : struct {
            if(typeof(T) == typeof(byte)) return (T)(object)checked((byte)((byte)((object)iLeft) - (byte)((object)iRight)));
            if(typeof(T) == typeof(decimal)) return (T)(object)((decimal)((object)iLeft) - (decimal)((object)iRight));
            if(typeof(T) == typeof(double)) return (T)(object)((double)((object)iLeft) - (double)((object)iRight));
            if(typeof(T) == typeof(Int16)) return (T)(object)checked((Int16)((Int16)((object)iLeft) - (Int16)((object)iRight)));
            if(typeof(T) == typeof(Int32)) return (T)(object)checked((Int32)((object)iLeft) - (Int32)((object)iRight));
            if(typeof(T) == typeof(Int64)) return (T)(object)checked((Int64)((object)iLeft) - (Int64)((object)iRight));
            if(typeof(T) == typeof(SByte)) return (T)(object)checked((SByte)((SByte)((object)iLeft) - (SByte)((object)iRight)));
            if(typeof(T) == typeof(Single)) return (T)(object)((Single)((object)iLeft) - (Single)((object)iRight));
            if(typeof(T) == typeof(UInt16)) return (T)(object)checked((UInt16)((UInt16)((object)iLeft) - (UInt16)((object)iRight)));
            if(typeof(T) == typeof(UInt32)) return (T)(object)checked((UInt32)((object)iLeft) - (UInt32)((object)iRight));
            if(typeof(T) == typeof(UInt64)) return (T)(object)checked((UInt64)((object)iLeft) - (UInt64)((object)iRight));
            throw new ArithmeticException(string.Format("Unable to perform subtract arithmetic of type: {0}.", typeof(T)));
        }

        /// <summary>
        /// Uses the same dispatch as Add, and checked catches an oversized product. For example,
        /// Int16 300 * 200 gives int 60000, which exceeds 32767, so the cast throws
        /// OverflowException.
        /// </summary>
        public static T Multiply<T>(this T iLeft, T iRight) where T : struct {
            if(typeof(T) == typeof(byte)) return (T)(object)checked((byte)((byte)((object)iLeft) * (byte)((object)iRight)));
            if(typeof(T) == typeof(decimal)) return (T)(object)((decimal)((object)iLeft) * (decimal)((object)iRight));
            if(typeof(T) == typeof(double)) return (T)(object)((double)((object)iLeft) * (double)((object)iRight));
            if(typeof(T) == typeof(Int16)) return (T)(object)checked((Int16)((Int16)((object)iLeft) * (Int16)((object)iRight)));
            if(typeof(T) == typeof(Int32)) return (T)(object)checked((Int32)((object)iLeft) * (Int32)((object)iRight));
            if(typeof(T) == typeof(Int64)) return (T)(object)checked((Int64)((object)iLeft) * (Int64)((object)iRight));
            if(typeof(T) == typeof(SByte)) return (T)(object)checked((SByte)((SByte)((object)iLeft) * (SByte)((object)iRight)));
            if(typeof(T) == typeof(Single)) return (T)(object)((Single)((object)iLeft) * (Single)((object)iRight));
            if(typeof(T) == typeof(UInt16)) return (T)(object)checked((UInt16)((UInt16)((object)iLeft) * (UInt16)((object)iRight)));
            if(typeof(T) == typeof(UInt32)) return (T)(object)checked((UInt32)((object)iLeft) * (UInt32)((object)iRight));
            if(typeof(T) == typeof(UInt64)) return (T)(object)checked((UInt64)((object)iLeft) * (UInt64)((object)iRight));
            throw new ArithmeticException(string.Format("Unable to perform multiply arithmetic of type: {0}.", typeof(T)));
        }

        /// <summary>
        /// Integer cases truncate toward zero (7 / 2 = 3, -7 / 2 = -3) and throw
        /// DivideByZeroException for a zero divisor. Double and Single return infinity or NaN
        /// instead. The narrow types are promoted to int, so their quotient is cast back inside
        /// checked.
        /// </summary>
        public static T Divide<T>(this T iLeft, T iRight) where T : struct {
            if(typeof(T) == typeof(byte)) return (T)(object)checked((byte)((byte)((object)iLeft) / (byte)((object)iRight)));
            if(typeof(T) == typeof(decimal)) return (T)(object)((decimal)((object)iLeft) / (decimal)((object)iRight));
            if(typeof(T) == typeof(double)) return (T)(object)((double)((object)iLeft) / (double)((object)iRight));
            if(typeof(T) == typeof(Int16)) return (T)(object)checked((Int16)((Int16)((object)iLeft) / (Int16)((object)iRight)));
            if(typeof(T) == typeof(Int32)) return (T)(object)((Int32)((object)iLeft) / (Int32)((object)iRight));
            if(typeof(T) == typeof(Int64)) return (T)(object)((Int64)((object)iLeft) / (Int64)((object)iRight));
            if(typeof(T) == typeof(SByte)) return (T)(object)checked((SByte)((SByte)((object)iLeft) / (SByte)((object)iRight)));
            if(typeof(T) == typeof(Single)) return (T)(object)((Single)((object)iLeft) / (Single)((object)iRight));
            if(typeof(T) == typeof(UInt16)) return (T)(object)checked((UInt16)((UInt16)((object)iLeft) / (UInt16)((object)iRight)));
            if(typeof(T) == typeof(UInt32)) return (T)(object)((UInt32)((object)iLeft) / (UInt32)((object)iRight));
            if(typeof(T) == typeof(UInt64)) return (T)(object)((UInt64)((object)iLeft) / (UInt64)((object)iRight));
            throw new ArithmeticException(string.Format("Unable to perform divide arithmetic of type: {0}.", typeof(T)));
        }

        /// <summary>
        /// Tests the lower bound first, so if iMin exceeds iMax, any value below iMin returns iMin.
        /// Example: Clamp(5, 1, 3) gives 3, Clamp(0, 1, 3) gives 1 and Clamp(2, 1, 3) gives 2.
        /// </summary>
        public static T Clamp<T>(this T iValue, T iMin, T iMax) where T : IComparable<T> {
			return iValue.CompareTo(iMin) < 0 ? iMin : ((iValue.CompareTo(iMax) > 0) ? iMax :  iValue);
		}

        /// <summary>
        /// Returns 0 when iOther lies in the inclusive band from iValue - iTolerance to iValue +
        /// iTolerance. It returns 1 when iOther lies below the band and -1 when above it, so the
        /// sign reads like iValue.CompareTo(iOther) with near values treated as equal.
        /// </summary>
        public static int CompareTo<T>(this T iValue, T iOther, T iTolerance) where T : struct, IComparable<T> {
            // These are the band edges. Each edge is either iValue stepped by iTolerance or the
            // type's limit, chosen per type so the step never leaves the range.
            T pTolerancedUpper;
            T pTolerancedLower;

            if(typeof(T) == typeof(byte)) {
                // Byte subtraction is promoted to int, so 255 - value cannot wrap. Example: value
                // 250 and tolerance 10 give 5 > 10 as false, so the upper edge is 255, and the
                // lower edge is 250 - 10 = 240. Value 5 with tolerance 10 gives a lower edge of 0.
                pTolerancedUpper = byte.MaxValue - (byte)((object)iValue) > (byte)((object)iTolerance) ? Add(iValue, iTolerance) : (T)(object)byte.MaxValue;
                pTolerancedLower = (byte)((object)iValue) > (byte)((object)iTolerance) ? Subtract(iValue, iTolerance) : (T)(object)byte.MinValue;

            } else if(typeof(T) == typeof(decimal)) {
                // A signed type can overflow upward only from a positive value and downward only
                // from a negative one. Each edge therefore checks the sign first, then whether the
                // distance to MaxValue or MinValue is within the tolerance.
                pTolerancedUpper = iValue.CompareTo((T)(object)decimal.Zero) > 0 && decimal.MaxValue - (decimal)((object)iValue) <= (decimal)((object)iTolerance) ? (T)(object)decimal.MaxValue : Add(iValue, iTolerance);
                pTolerancedLower = iValue.CompareTo((T)(object)decimal.Zero) < 0 && (decimal)((object)iValue) - decimal.MinValue <= (decimal)((object)iTolerance) ? (T)(object)decimal.MinValue : Subtract(iValue, iTolerance);

            } else if(typeof(T) == typeof(double)) {
                // Double.MinValue is the most negative finite double, not the smallest positive
                // one, so the lower test measures the distance to the bottom of the range.
                pTolerancedUpper = iValue.CompareTo((T)(object)0d) > 0 && double.MaxValue - (double)((object)iValue) <= (double)((object)iTolerance) ? (T)(object)double.MaxValue : Add(iValue, iTolerance);
                pTolerancedLower = iValue.CompareTo((T)(object)0d) < 0 && (double)((object)iValue) - double.MinValue <= (double)((object)iTolerance) ? (T)(object)double.MinValue : Subtract(iValue, iTolerance);

            } else if(typeof(T) == typeof(Int16)) {
                // Int16.MaxValue - value is computed in int after promotion, so the distance
                // comparison itself cannot overflow. The same holds for SByte.
                pTolerancedUpper = iValue.CompareTo((T)(object)(Int16)0) > 0 && Int16.MaxValue - (Int16)((object)iValue) <= (Int16)((object)iTolerance) ? (T)(object)Int16.MaxValue : Add(iValue, iTolerance);
                pTolerancedLower = iValue.CompareTo((T)(object)(Int16)0) < 0 && (Int16)((object)iValue) - Int16.MinValue <= (Int16)((object)iTolerance) ? (T)(object)Int16.MinValue : Subtract(iValue, iTolerance);

            } else if(typeof(T) == typeof(Int32)) {
                // Example: value int.MaxValue - 1 and tolerance 5 give a distance of 1 <= 5, so
                // the upper edge is int.MaxValue. The value is positive, so the lower edge comes
                // from Subtract as int.MaxValue - 6. Value 10 with tolerance 3 gives the band
                // 7..13.
                pTolerancedUpper = iValue.CompareTo((T)(object)0) > 0 && Int32.MaxValue - (Int32)((object)iValue) <= (Int32)((object)iTolerance) ? (T)(object)Int32.MaxValue : Add(iValue, iTolerance);
                pTolerancedLower = iValue.CompareTo((T)(object)0) < 0 && (Int32)((object)iValue) - Int32.MinValue <= (Int32)((object)iTolerance) ? (T)(object)Int32.MinValue : Subtract(iValue, iTolerance);

            } else if(typeof(T) == typeof(Int64)) {
                pTolerancedUpper = iValue.CompareTo((T)(object)0L) > 0 && Int64.MaxValue - (Int64)((object)iValue) <= (Int64)((object)iTolerance) ? (T)(object)Int64.MaxValue : Add(iValue, iTolerance);
                pTolerancedLower = iValue.CompareTo((T)(object)0L) < 0 && (Int64)((object)iValue) - Int64.MinValue <= (Int64)((object)iTolerance) ? (T)(object)Int64.MinValue : Subtract(iValue, iTolerance);

            } else if(typeof(T) == typeof(SByte)) {
                pTolerancedUpper = iValue.CompareTo((T)(object)(SByte)0) > 0 && SByte.MaxValue - (SByte)((object)iValue) <= (SByte)((object)iTolerance) ? (T)(object)SByte.MaxValue : Add(iValue, iTolerance);
                pTolerancedLower = iValue.CompareTo((T)(object)(SByte)0) < 0 && (SByte)((object)iValue) - SByte.MinValue <= (SByte)((object)iTolerance) ? (T)(object)SByte.MinValue : Subtract(iValue, iTolerance);

            } else if(typeof(T) == typeof(Single)) {
                pTolerancedUpper = iValue.CompareTo((T)(object)0f) > 0 && Single.MaxValue - (Single)((object)iValue) <= (Single)((object)iTolerance) ? (T)(object)Single.MaxValue : Add(iValue, iTolerance);
                pTolerancedLower = iValue.CompareTo((T)(object)0f) < 0 && (Single)((object)iValue) - Single.MinValue <= (Single)((object)iTolerance) ? (T)(object)Single.MinValue : Subtract(iValue, iTolerance);

            } else if(typeof(T) == typeof(UInt16)) {
                // UInt16 subtraction is promoted to int. A tolerance equal to the remaining
                // distance takes the MaxValue branch, which equals value + tolerance anyway.
                pTolerancedUpper = UInt16.MaxValue - (UInt16)((object)iValue) > (UInt16)((object)iTolerance) ? Add(iValue, iTolerance) : (T)(object)UInt16.MaxValue;
                pTolerancedLower = (UInt16)((object)iValue) > (UInt16)((object)iTolerance) ? Subtract(iValue, iTolerance) : (T)(object)UInt16.MinValue;

            } else if(typeof(T) == typeof(UInt32)) {
                // The value can be at most MaxValue, so MaxValue - value cannot underflow. The
                // lower test compares before subtracting, which keeps the Subtract call at or
                // above zero.
                pTolerancedUpper = UInt32.MaxValue - (UInt32)((object)iValue) > (UInt32)((object)iTolerance) ? Add(iValue, iTolerance) : (T)(object)UInt32.MaxValue;
                pTolerancedLower = (UInt32)((object)iValue) > (UInt32)((object)iTolerance) ? Subtract(iValue, iTolerance) : (T)(object)UInt32.MinValue;

            } else if(typeof(T) == typeof(UInt64)) {
                pTolerancedUpper = UInt64.MaxValue - (UInt64)((object)iValue) > (UInt64)((object)iTolerance) ? Add(iValue, iTolerance) : (T)(object)UInt64.MaxValue;
                pTolerancedLower = (UInt64)((object)iValue) > (UInt64)((object)iTolerance) ? Subtract(iValue, iTolerance) : (T)(object)UInt64.MinValue;

            } else {
                // Reached for any T outside the numeric set, such as char, before any edge is
                // used.
                throw new ArithmeticException(string.Format("Unable to apply tolerance of type: {0}.", typeof(T)));                
            }

            // Both comparisons go through iOther's IComparable<T>, and only a strict result counts
            // as outside, so the band edges are inclusive.
            var iLower = iOther.CompareTo(pTolerancedLower);
            var iUpper = iOther.CompareTo(pTolerancedUpper);
            
            // Example with the band 7..13: iOther 5 gives 1, iOther 14 gives -1, and iOther 7 or
            // 13 gives 0.
            if(iLower < 0) {
                return 1;
            } else if(iUpper > 0) {
                return -1;
            } else {
                return 0;
            }
        }
    }
}
