/*
 * Bundles several DssMessages that share this message's Address. Each inner message is stored
 * without its first byte. On reading, that byte is rebuilt from the container's Address before
 * parsing, and CRC is recomputed with CRC8 DallasMaxim.
 */
using System.Linq;
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Algorithms;
using Minenex.Tools.Extensions;
namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	public class MergedMessage : MergedMessageBase<DssMessage>
	{
		internal MergedMessage(TDssAddress? eAddress = null) : base(TDssMessageType.Merged, eAddress)
		{
		}

		protected override byte[] SerializeSingleMessage(DssMessage pMessage)
		{
			byte[] pData = pMessage.Serialize();

			return pData.Skip(1).ToArray();
		}

		protected override DssMessage DeserializeSingleMessage(byte[] pData)
		{
			var pBuffer = new List<byte>();

			pBuffer.Add((byte)Address);
			pBuffer.AddRange(pData);

			var pReturn = DssMessageFactory.Deserialize(pBuffer.ToArray());

			pReturn.CRC = CRC8.DallasMaxim.Checksum(pBuffer.ToArray());

			return pReturn;
		}

		/// <summary>
		/// Requiring every inner message to have the container's address is what lets the dropped
		/// byte be restored from Address.
		/// </summary>
		protected override bool IsValidMessage(DssMessage pMessage)
		{
			return pMessage.Address == Address; 
		}
	}
}
