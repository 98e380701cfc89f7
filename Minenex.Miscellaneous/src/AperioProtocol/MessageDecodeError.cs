/*
 * Protocol exception that carries only a message string, with no source data.
 */
using System;

namespace Minenex.Miscellaneous.AperioProtocol
{
	[Serializable]
	public class MessageDecodeError : AperioProtocolException
	{ 
		public MessageDecodeError(string message)
			: base(message)
		{
		}
	}
}
