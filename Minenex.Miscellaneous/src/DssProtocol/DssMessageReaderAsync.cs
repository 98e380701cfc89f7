using Minenex.Tools;

namespace Minenex.Miscellaneous.DssProtocol
{	public delegate void DssMessageReceiveErrorEventHandler(DssMessageReaderAsync source,
		DssMessageReader.Result error, string message);
	
	/// <summary>
	/// Raised for each complete message that is decoded.
	/// </summary>
	public delegate void DssMessageReceivedEventHandler(DssMessageReaderAsync source, DssMessage message);

	/// <summary>
	/// Reads DSS messages; only its Result type is named (by the error event above).
	/// </summary>
	public class DssMessageReader
	{
		/// <summary>
		/// Outcome of reading a message.
		/// </summary>
		public enum Result
		{
		}
	}

	/// <summary>
	/// Source of the events above.
	/// </summary>
	public class DssMessageReaderAsync
	{
	}
}
