/*
 * Bundles routed messages that have the same Address as this container. Each inner message drops
 * its first two bytes when stored. On reading, the container's Address and the RoutedReply type
 * byte are put back in front, so every inner message is parsed as a RoutedReplyMessage whatever it
 * was when added.
 */
using System.Linq;
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Algorithms;
using Minenex.Tools.Extensions;
namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	public class MergedRoutedMessage : MergedMessageBase<RoutedMessageBase>
	{
		internal MergedRoutedMessage(TDssAddress? eAddress = null) : base(TDssMessageType.MergedRouted, eAddress)
		{
		}

		protected override byte[] SerializeSingleMessage(RoutedMessageBase pMessage)
		{
			byte[] pData = pMessage.Serialize();

			return pData.Skip(2).ToArray();
		}

		protected override RoutedMessageBase DeserializeSingleMessage(byte[] pData)
		{
			var pBuffer = new List<byte>();

			pBuffer.Add((byte)Address);
			pBuffer.Add((byte)TDssMessageType.RoutedReply);
			pBuffer.AddRange(pData);

			var pReturn = DssMessageFactory.Deserialize(pBuffer.ToArray()) as RoutedReplyMessage;

			pReturn.CRC = CRC8.DallasMaxim.Checksum(pBuffer.ToArray());

			return pReturn;
		}

		protected override bool IsValidMessage(RoutedMessageBase pMessage)
		{
			return pMessage.Address == Address; 
		}
	}
}
