/*
 * Base exception for the Aperio protocol code, with parameterless, message, message-plus-inner and
 * serialization constructors; the last lets [Serializable] subclasses be rebuilt from
 * SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Minenex.Miscellaneous.AperioProtocol
{
	[Serializable]
	public class AperioProtocolException : Exception
	{
		public AperioProtocolException()
		{
		}

		public AperioProtocolException(string message)
			: base(message)
		{
		}

		public AperioProtocolException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected AperioProtocolException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
