/*
 * Exception types for Aperio messages that could not be handled, all deriving from
 * AperioProtocolException through AperioMessageException. The base keeps either the offending
 * AperioMessage or the raw bytes, never both, and appends a text form of that source to the
 * message, using "<null>" when the source is null.
 */
using System;
using Minenex.Tools.Extensions;

namespace Minenex.Miscellaneous.AperioProtocol
{
	[Serializable]
	public abstract class AperioMessageException : AperioProtocolException
	{
		public readonly AperioMessage SourceMessage;
		public readonly byte[] SourceData;

		/// <summary>
		/// The final text is "{sMessage}. Source: {source}.", so "Bad type" with a null source
		/// becomes "Bad type. Source: &lt;null&gt;.".
		/// </summary>
		protected AperioMessageException(AperioMessage pSource, string sMessage, Exception pInnerException)
			: base(string.Format("{0}. Source: {1}.", sMessage, pSource == null ? "<null>" : pSource.ToString()), pInnerException)
		{
			this.SourceMessage = pSource;
			this.SourceData = null;
		}

		protected AperioMessageException(byte[] pSource, string sMessage, Exception pInnerException)
			: base(string.Format("{0}. Source: {1}.", sMessage, pSource == null ? "<null>" : pSource.ToHexString(" ")), pInnerException)
		{
			this.SourceMessage = null;
			this.SourceData = pSource;
		}
	}

	[Serializable]
	public class InvalidMessageTypeException : AperioMessageException
	{
		public InvalidMessageTypeException(AperioMessage pSource, string sMessage = "")
			: base(pSource, sMessage, null)
		{
		}
	}

	[Serializable]
	public class InvalidMessageAddressException : AperioMessageException
	{
		public InvalidMessageAddressException(AperioMessage pSource, string sMessage = "")
			: base(pSource, sMessage, null)
		{
		}
	}

	[Serializable]
	public class UnhandledAperioMessageException : AperioMessageException
	{
		/// <summary>
		/// The inner exception's message is appended after a colon, so "Failed" with inner message
		/// "Timeout" gives "Failed: Timeout" before the base adds the source; with no inner
		/// exception the text ends in ": ".
		/// </summary>
		public UnhandledAperioMessageException(AperioMessage pSource, string sMessage = "", Exception pInnerException = null)
			: base(pSource, string.Format("{0}: {1}", sMessage, pInnerException != null ? pInnerException.Message : ""), pInnerException)
		{
		}
	}

	[Serializable]
	public class InvalidAperioMessageLengthException : AperioMessageException
	{
		public InvalidAperioMessageLengthException(AperioMessage pSource, string sMessage = "", Exception pInnerException = null)
			: base(pSource, sMessage, pInnerException)
		{
		}
	}

	[Serializable]
	public class AperioMessageMissingRequiredFields : AperioMessageException
	{
		public AperioMessageMissingRequiredFields(AperioMessage pSource, string sMessage = "", Exception pInnerException = null)
			: base(pSource, sMessage, pInnerException)
		{
		}
	}

	[Serializable]
	public class AperioMessageInvalidValue : AperioMessageException
	{
		public AperioMessageInvalidValue(AperioMessage pSource, string sMessage = "", Exception pInnerException = null)
			: base(pSource, sMessage, pInnerException)
		{
		}
	}
}
