using System.Linq;
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Algorithms;
using Minenex.Tools.Extensions;
namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	/// <summary>
	/// This is the reply for RoutedRequestPresentDevices.
	/// </summary>
	public class RoutedRequestPresentDevicesReply : DssMessage
	{
		internal RoutedRequestPresentDevicesReply(TDssAddress? eAddress = null) : base(TDssMessageType.RoutedRequestPresentDevicesReply, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Channel"] = Channel;
			pProperties["Present devices"] = GetPresentDevices().ToArray();
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			pWriter.WriteByte(Channel);
			pWriter.WriteBigEndianUnsignedInt16(PresentDevices);
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			Channel = pReader.ReadByte();
			PresentDevices = pReader.ReadBigEndianUnsignedInt16();
		}

		/// <summary>
		/// Returns true if device at specified address was identified as present in general poll.
		/// </summary>
		public bool IsDevicePresent(int iAddress)
		{
			// Bit i marks device i present. Example: PresentDevices 0x0005 means devices 0 and 2.
			// Addresses of 16 or more cannot be sent, because only 16 bits go on the wire.
			return (PresentDevices & (1 << iAddress)) > 0;
		}

		/// <summary>
		/// Sets device presency.
		/// </summary>
		public void SetDevicePresency(int iAddress, bool bPresent){
			// The bit is cleared first, so passing false removes the device and passing true sets
			// it regardless of its previous state.
			PresentDevices &= ~(1 << iAddress);

			if(bPresent)
				PresentDevices |= 1 << iAddress;
		}

		/// <summary>
		/// Returns list of addresses of the present devices.
		/// </summary>
		public IEnumerable<int> GetPresentDevices()
		{
			var pPresent = new List<int>();

			for(int i=0; i < 16; i++)
			{
				if(IsDevicePresent(i))
					pPresent.Add(i);
			}

			return pPresent;
		}

		/// <summary>
		/// Channel from which PresentDevices are replied
		/// </summary>
		public int Channel{get;set;}


		/// <summary>
		/// Bit array of presenst devices.
		/// </summary>
		public int PresentDevices{get;set;}
	}
}
