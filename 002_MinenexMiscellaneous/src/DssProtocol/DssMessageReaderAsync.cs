using Minenex.Tools;

namespace Minenex.Miscellaneous.DssProtocol
{	public delegate void DssMessageReceiveErrorEventHandler(DssMessageReaderAsync source,
		DssMessageReader.Result error, string message);
	
	/// <summary>
	/// Raised for each complete message that is decoded.
	/// </summary>
	public delegate void DssMessageReceivedEventHandler(DssMessageReaderAsync source, DssMessage message);
}
