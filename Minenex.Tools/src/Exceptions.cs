/*
 * Defines six serializable exception types that differ only in name and message. Each type offers
 * a parameterless constructor, a constructor that formats its message from arguments, a
 * message-plus-inner-exception constructor and the protected serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Minenex.Tools
{
    [Serializable]
    public class ObsoleteException : Exception
    {
        public ObsoleteException() : base() { }

        /// <summary>
        /// The message always passes through String.Format, even with no arguments, so literal
        /// braces must be doubled. For example, ("use {0} instead", "Foo") gives "use Foo instead",
        /// while a lone "{" throws FormatException and a null message throws ArgumentNullException
        /// during construction. The same applies to the matching constructor of every type below.
        /// </summary>
        public ObsoleteException(String message, params object[] messageParams) : base(String.Format(message, messageParams)) { }

        public ObsoleteException(String message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Lets the serialization machinery rebuild the exception, which the Serializable attribute
        /// on the type relies on.
        /// </summary>
        protected ObsoleteException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class WTFException : Exception
    {
        public WTFException() : base() { }

        public WTFException(String message, params object[] messageParams) : base(String.Format(message, messageParams)) { }

        public WTFException(String message, Exception innerException) : base(message, innerException) { }

        protected WTFException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class SpaceTimeException : Exception
    {
        public SpaceTimeException() : base() { }

        public SpaceTimeException(String message, params object[] messageParams) : base(String.Format(message, messageParams)) { }

        public SpaceTimeException(String message, Exception innerException) : base(message, innerException) { }

        protected SpaceTimeException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class CodeUnreachableExeception : Exception
    {
        public CodeUnreachableExeception() : base() { }

        public CodeUnreachableExeception(String message, params object[] messageParams) : base(String.Format(message, messageParams)) { }

        public CodeUnreachableExeception(String message, Exception innerException) : base(message, innerException) { }

        protected CodeUnreachableExeception(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class OutOfCoffeeExecption : Exception
    {
        public OutOfCoffeeExecption() : base() { }

        public OutOfCoffeeExecption(String message, params object[] messageParams) : base(String.Format(message, messageParams)) { }

        public OutOfCoffeeExecption(String message, Exception innerException) : base(message, innerException) { }

        protected OutOfCoffeeExecption(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class UnknownException : Exception
    {
        public UnknownException() : base() { }

        public UnknownException(String message, params object[] messageParams) : base(String.Format(message, messageParams)) { }

        public UnknownException(String message, Exception innerException) : base(message, innerException) { }

        protected UnknownException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
