/*
 * Reads a null-terminated ANSI string from native memory, returning an empty string rather than
 * null for a zero pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Minenex.Tools.Extensions
{
    public static class IntPtrExtensions
    {
        public static String GetConstString(this IntPtr pIntPtr)
        {
            if (pIntPtr == IntPtr.Zero)
                return String.Empty;

            return Marshal.PtrToStringAnsi(pIntPtr);
        }
    }
}
