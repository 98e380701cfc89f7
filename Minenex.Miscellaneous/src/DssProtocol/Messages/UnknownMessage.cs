/*
 * Messages that keep their body as raw bytes with no parsing: UnknownMessage and TestMessage write
 * Data as it is and read the trailing bytes back with ReadByteArray(-1). TestMessage also takes
 * its message type from the caller.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	public sealed class UnknownMessage : DssMessage
	{
		internal UnknownMessage(TDssAddress? eAddress = null) : base(TDssMessageType.Unknown, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Data"] = Data.ToHexString("", false, false);
		}

		/// <summary>
		/// A null Data writes an empty body.
		/// </summary>
		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			if(Data != null)
				pWriter.WriteBytes(Data);
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			Data = pReader.ReadByteArray(-1);
		}

		public byte[] Data{get;set;}
	}

	public sealed class TestMessage : DssMessage
	{
		public byte[] Data;

		internal TestMessage(TDssMessageType eMessageType, TDssAddress? eAddress = null) : base(eMessageType, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Data"] = Data != null ? Data.ToHexString("", false, false) : "<null>";
			pProperties["Data length"] = Data != null ? Data.Length : 0;
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			if(Data != null)
				pWriter.WriteBytes(Data);
		}

		/// <summary>
		/// Data is read only when bytes remain, so an empty body leaves Data null rather than an
		/// empty array. MessageDataToString then shows &lt;null&gt; and a length of 0.
		/// </summary>
		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			if(pReader.UnreadBytes() > 0)
				Data = pReader.ReadByteArray(-1);
		}
	}
}
