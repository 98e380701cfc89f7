/*
 * Follows an exception's InnerException chain to find its last link or to describe the whole
 * chain, and can rethrow an exception while keeping its original stack trace.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;

namespace Minenex.Tools.Extensions
{
    public static class ExceptionExtensions
    {
        public static Exception GetInnermostException(this Exception pException)
        {
            if (pException == null)
                return null;

            while (pException.InnerException != null)
                pException = pException.InnerException;
            return pException;
        }
        public static String GetExceptionChainMessage(this Exception pException, String sDelimiter = " -> ")
        {
            StringBuilder sbResult = new StringBuilder();
            while (pException != null)
            {
                if (sbResult.Length > 0)
                    sbResult.Append(sDelimiter);
                // Each link appears as "TypeName: Message", for example
                // "InvalidOperationException: outer -> IOException: inner"; null input returns an
                // empty string.
                sbResult.AppendFormat("{0}: {1}", pException.GetType().Name, pException.Message);

                pException = pException.InnerException;
            }
            return sbResult.ToString();
        }

        public static void ThrowWithPreservedStackTrace(this Exception ex)
        {
            // Throw never returns, but the compiler sees a void call, so callers on a
            // value-returning path still need their own throw or return after it.
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }
}
