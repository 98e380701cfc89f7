/*
 * Exception raised when decoding byte-stuffed serial data finds an escape-start byte that is not
 * followed by its matching second byte.
 */
using System;
using System.Security.Cryptography;

namespace Minenex.Tools
{
    [Serializable()]
    public class SerialByteStuffingException : System.Exception
    {
        public SerialByteStuffingException(string strMessage) : base(strMessage) { }

        /// <summary>
        /// Lets the runtime rebuild the exception when it is deserialized.
        /// </summary>
        protected SerialByteStuffingException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
