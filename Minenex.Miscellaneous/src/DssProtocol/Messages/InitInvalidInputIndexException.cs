/*
 * Thrown by InitMessage when an input index has no limits; it carries the message and error text,
 * with no inner exception.
 */
using System;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    [Serializable()]
    public class InitInvalidInputIndexException : DssMessageException
    {
        public InitInvalidInputIndexException(InitMessage pMessage, string sError) 
            : base(pMessage, sError, null)
        {
        }
    }
}
