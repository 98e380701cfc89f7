/*
 * Message bodies for binary blob transfer and extended statuses, each an override pair where
 * SerializeMessageData and DeserializeMessageData must keep the same field order. A blob goes out
 * in StartBinaryBlobTransferMessage and ContinueBinaryBlobTransferMessage, each carrying at most
 * 50 data bytes. GetBinaryBlobHashMessage carries 8 random bytes, and BinaryBlobHashReplyMessage
 * holds 8 random bytes and a 16-byte hash. EnableExtendedStatusMessage lists status IDs one byte
 * each, and ExtendedStatusReplyMessage holds DssExtendedStatus records made of ID, index, meta
 * byte and data.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Algorithms;
using Minenex.Tools.Extensions;
namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	/// <summary>
	/// Returns hash of the binary blob
	/// </summary>
	public class BinaryBlobHashReplyMessage : DssMessage
	{
		/// <summary>
		/// The body is exactly 24 bytes: the 8 random bytes followed by the 16-byte hash.
		/// </summary>
		private const int SLAVE_RND_LENGTH = 8;
		private const int HASH_LENGTH = 16;

		internal BinaryBlobHashReplyMessage(TDssAddress? eAddress = null) : base(TDssMessageType.BinaryBlobHashReply, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["SlaveRnd"] = SlaveRnd;
			pProperties["Hash"] = Hash;
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			SlaveRnd = pReader.ReadByteArray(SLAVE_RND_LENGTH);
			Hash = pReader.ReadByteArray(HASH_LENGTH);
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			// Both arrays are checked before anything is written, so a failed check leaves the
			// writer untouched.
			if(SlaveRnd == null)
				throw new DssMessageMissingRequiredFields(this, "No slave random data defined");

			if(SlaveRnd.Length != SLAVE_RND_LENGTH)
				throw new DssMessageMissingRequiredFields(this, string.Format("Slave random data must be exactly {0} bytes", SLAVE_RND_LENGTH));

			if(Hash == null)
				throw new DssMessageMissingRequiredFields(this, "No hash defined");

			if(Hash.Length != HASH_LENGTH)
				throw new DssMessageMissingRequiredFields(this, string.Format("Hash must be exactly {0} bytes", HASH_LENGTH));

			pWriter.WriteBytes(SlaveRnd);
			pWriter.WriteBytes(Hash);
		}

		public byte[] SlaveRnd{get;set;}
		public byte[] Hash{get;set;}
	}

		/// <summary>
	/// Enables support for extended statuses. 
	/// Sender sends an array of TDssExtendedStatusID values supperted by it, 
	/// the peer replies with ExtendedStatusReplyMessage containing statuses supported by both of the peers.
	/// </summary>
	public class EnableExtendedStatusMessage : DssMessage
	{
		internal EnableExtendedStatusMessage(TDssAddress? eAddress = null) : base(TDssMessageType.EnableExtendedStatus, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Statuses"] = Statuses;
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			// A HashSet drops repeated IDs, so a body of 01 01 02 yields two statuses; HashSet
			// does not guarantee the order of the resulting array.
			var pStatuses = new HashSet<TDssExtendedStatusID>();

			// Each remaining byte is one status ID; an empty body gives an empty array.
			while(pReader.UnreadBytes() > 0)
				pStatuses.Add(pReader.ReadByteEnum<TDssExtendedStatusID>());

			Statuses = pStatuses.ToArray();
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			// Sending requires at least one status; duplicates in the array are written as they
			// are.
			if(Statuses == null || Statuses.Length == 0)
				throw new DssMessageMissingRequiredFields(this, "No statuses defined");

			foreach(var eStatus in Statuses)
				pWriter.WriteByte(eStatus);
		}

		public TDssExtendedStatusID[] Statuses{get;set;}
	}

	/// <summary>
	/// One extended status value in wire form: the ID byte, the Index byte, the Meta byte and then
	/// Data. ToBinary writes this layout and ExtendedStatusReplyMessage reads it.
	/// </summary>
	public class DssExtendedStatus
	{
		public TDssExtendedStatusID ID{get;set;}
		public byte Index{get;set;}
		/// <summary>
		/// Packs the Data length into bits 0 to 4, DataType into bits 5 and 6 and Error into bit 7.
		/// Example: 3 data bytes, a DataType with value 1 and Error set give 0x03 | 0x20 | 0x80 =
		/// 0xA3. Only lengths 0 to 31 fit in the five bits.
		/// </summary>
		internal byte Meta
		{
			get
			{
				byte iValue = (byte)(Data.Length & 0x1F);

				iValue |= (byte)(((byte)DataType & 0x03) << 5);

				if(Error)
					iValue |= 0x80;


				return iValue;
			}

			set
			{
				// Setting Meta replaces Data with a zero-filled array of the encoded length, and
				// the reader then uses that length as the count of bytes to read.
				Data = new byte[value & 0x1F];

				DataType = (TDssExtendedStatusDataType)((value >> 5) & 0x03);

				Error = (value & 0x80) > 0;
			}
		}

		public bool Error{get;set;}
		public TDssExtendedStatusDataType DataType{get;set;}
		public byte[] Data{get;set;}

		public byte[] ToBinary()
		{
			var pBytes = new List<byte>();

			pBytes.Add((byte)ID);
			pBytes.Add(Index);
			pBytes.Add(Meta);
			pBytes.AddRange(Data);

			return pBytes.ToArray();
		}

		/// <summary>
		/// Picks a conversion from DataType and the requested T: UTF8 to string, Binary to byte[],
		/// and Integer to bool, byte, short or int. Any other pairing throws InvalidCastException.
		/// </summary>
		public T GetValue<T>()
		{
			if(Data == null)
				throw new InvalidOperationException("Cannot get value: data is null");

			// Data must be set first; a null Data throws InvalidOperationException before any
			// conversion is tried.
			switch(DataType)
			{
				case TDssExtendedStatusDataType.UTF8:
					if(typeof(T) == typeof(string))
						return (T)((object)GetValueUTF8());

					break;

				case TDssExtendedStatusDataType.Binary:
					if(typeof(T) == typeof(byte[]))
						return (T)((object)GetValueBinary());

					break;

				case TDssExtendedStatusDataType.Integer:

					if(typeof(T) == typeof(bool))
						return (T)((object)GetValueBool());

					if(typeof(T) == typeof(byte))
						return (T)((object)GetValueInt8());

					if(typeof(T) == typeof(short))
						return (T)((object)GetValueInt16());

					if(typeof(T) == typeof(int))
						return (T)((object)GetValueInt32());

					break;
			}

			throw new InvalidCastException(string.Format("Cannot get value: no convertion found. Source type: {0}. Target type: {1}. Data length: {2}.", DataType, typeof(T), Data.Length));
		}

		private string GetValueUTF8()
		{
			return System.Text.Encoding.UTF8.GetString(Data);
		}

		private bool GetValueBool()
		{
			if(Data.Length != 1)
				throw new InvalidOperationException("Cannot get value as bool: data must be one byte long");

			// Any nonzero byte is true.
			return Data[0] > 0 ? true : false;
		}

		private byte GetValueInt8()
		{
			if(Data.Length != 1)
				throw new InvalidOperationException("Cannot get value as Int8: data must be one byte long");

			return Data[0];
		}

		private short GetValueInt16()
		{
			if(Data.Length != 2)
				throw new InvalidOperationException("Cannot get value as Int16: data must be two bytes long");

			// BitConverter uses the host byte order, so on a little-endian machine the bytes 34 12
			// give 0x1234.
			return BitConverter.ToInt16(Data,0);
		}

		private int GetValueInt32()
		{
			if(Data.Length != 4)
				throw new InvalidOperationException("Cannot get value as Int32: data must be four bytes long");

			return BitConverter.ToInt32(Data,0);
		}

		private byte[] GetValueBinary()
		{
			return Data;
		}

		public override string ToString()
		{
			return string.Format("{{ {0}/{1}: {2} }}",ID, DataType, Data.ToHexString(" ", true, false));
		}
	}

	/// <summary>
	/// This is a reply for EnableExtendedStatusMessage
	/// </summary>
	public class ExtendedStatusReplyMessage : DssMessage
	{
		/// <summary>
		/// Holds the parsed records; the Statuses getter returns this list itself, not a copy.
		/// </summary>
		private List<DssExtendedStatus> m_pStatuses = new List<DssExtendedStatus>();

		internal ExtendedStatusReplyMessage(TDssAddress? eAddress = null) : base(TDssMessageType.ExtendedStatusReply, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Statuses"] = Statuses;
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			var pStatuses = new List<DssExtendedStatus>();

			while(pReader.UnreadBytes() > 0)
			{
				var pStatus = new DssExtendedStatus();

				pStatus.ID = pReader.ReadByteEnum<TDssExtendedStatusID>();
				pStatus.Index = pReader.ReadByte();
				// Setting Meta first sizes Data from its low five bits, so the next read takes
				// that many bytes. Example: a meta byte of 0xA3 means three data bytes follow.
				pStatus.Meta = pReader.ReadByte();
				pStatus.Data = pReader.ReadByteArray(pStatus.Data.Length); 

				pStatuses.Add(pStatus);
			}

			Statuses = pStatuses;
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			foreach(var pStatus in Statuses)
				pWriter.WriteBytes(pStatus.ToBinary());
		}

		public IEnumerable<DssExtendedStatus> Statuses
		{
			get{return m_pStatuses;}
			// Replaces the held records with a copy of the given sequence.
			set
			{
				m_pStatuses.Clear();
				m_pStatuses.AddRange(value);
			}
		}
	}

	/// <summary>
	/// The body is the blob type byte, the target address byte and exactly 8 random bytes, 10 bytes
	/// in all.
	/// </summary>
	public class GetBinaryBlobHashMessage : DssMessage
	{
		private const int MASTER_RND_LENGTH = 8;

		internal GetBinaryBlobHashMessage(TDssAddress? eAddress = null) : base(TDssMessageType.GetBinaryBlobHash, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["BinaryType"] = BinaryType;
			pProperties["TargetAddress"] = TargetAddress;
			pProperties["MasterRnd"] = MasterRnd;
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			BinaryType = pReader.ReadByteEnum<TDssBinaryBlobType>();
			TargetAddress = pReader.ReadByte();

			// Anything other than exactly 8 bytes left after the two header bytes is rejected, and
			// the remaining bytes are attached to the exception.
			if(pReader.UnreadBytes() != MASTER_RND_LENGTH)
				throw new DssDeserializationException(pReader.ReadByteArray(-1), string.Format("Master random data must be exactly {0} bytes", MASTER_RND_LENGTH));

			MasterRnd = pReader.ReadByteArray(MASTER_RND_LENGTH);
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			if(MasterRnd == null)
				throw new DssMessageMissingRequiredFields(this, "No master random data defined");

			if(MasterRnd.Length != MASTER_RND_LENGTH)
				throw new DssMessageMissingRequiredFields(this, string.Format("Master random data must be exactly {0} bytes", MASTER_RND_LENGTH));

			pWriter.WriteByte(BinaryType);
			pWriter.WriteByte(TargetAddress);
			pWriter.WriteBytes(MasterRnd);
		}

		public TDssBinaryBlobType BinaryType{get;set;}
		public byte TargetAddress{get;set;}
		public byte[] MasterRnd{get;set;}
	}

	/// <summary>
	/// Transfers binary blob.
	/// </summary>
	public class ContinueBinaryBlobTransferMessage : DssMessage
	{
		/// <summary>
		/// The body is a 4-byte Offset followed by at most 50 data bytes; an empty data array is
		/// allowed.
		/// </summary>
		public const int MaxDataLength = 50;

		internal ContinueBinaryBlobTransferMessage(TDssAddress? eAddress = null) : base(TDssMessageType.ContinueBinaryBlobTransfer, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Offset"] = Offset;
			pProperties["Data"] = Data;
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			Offset = pReader.ReadInt32();

			// The limit is checked on the bytes left after Offset, so a body longer than 54 bytes
			// is rejected.
			if(pReader.UnreadBytes() > MaxDataLength)
				throw new DssDeserializationException(pReader.ReadByteArray(-1), string.Format("Data must be at most {0} bytes", MaxDataLength));

			Data = pReader.ReadByteArray(-1);
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			if(Data == null)
				throw new DssMessageMissingRequiredFields(this, "No data defined");

			if(Data.Length > MaxDataLength)
				throw new DssMessageMissingRequiredFields(this, string.Format("Data must be at most {0} bytes", MaxDataLength));

			pWriter.WriteInt32(Offset);
			pWriter.WriteBytes(Data);
		}

		public int Offset{get;set;}
		public byte[] Data{get;set;}
	}

	/// <summary>
	/// Starts transfer of binary blob.
	/// </summary>
	public class StartBinaryBlobTransferMessage : DssMessage
	{
		/// <summary>
		/// The body is the blob type, the target address, a 4-byte TotalSize and at most 50 data
		/// bytes, so 56 bytes at most.
		/// </summary>
		public const int MaxDataLength = 50;

		internal StartBinaryBlobTransferMessage(TDssAddress? eAddress = null) : base(TDssMessageType.StartBinaryBlobTransfer, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["BinaryType"] = BinaryType;
			pProperties["TargetAddress"] = TargetAddress;
			pProperties["TotalSize"] = TotalSize;
			pProperties["Data"] = Data;
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			BinaryType = pReader.ReadByteEnum<TDssBinaryBlobType>();
			TargetAddress = pReader.ReadByte();
			TotalSize = pReader.ReadInt32();

			// Same 50-byte limit as ContinueBinaryBlobTransferMessage, checked on what follows the
			// six header bytes.
			if(pReader.UnreadBytes() > MaxDataLength)
				throw new DssDeserializationException(pReader.ReadByteArray(-1), string.Format("Data must be at most {0} bytes", MaxDataLength));

			Data = pReader.ReadByteArray(-1);
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			if(Data == null)
				throw new DssMessageMissingRequiredFields(this, "No configuration data defined");

			if(Data.Length > MaxDataLength)
				throw new DssMessageMissingRequiredFields(this, string.Format("Data must be at most {0} bytes", MaxDataLength));

			pWriter.WriteByte(BinaryType);
			pWriter.WriteByte(TargetAddress);
			pWriter.WriteInt32(TotalSize);
			pWriter.WriteBytes(Data);
		}

		//Identifies blob type
		public TDssBinaryBlobType BinaryType{get;set;}
		
		/// <summary>
		/// Stored as an int but written and read as one byte.
		/// </summary>
		public int TargetAddress{get;set;}

		//Total data length of binary blob
		public int TotalSize{get;set;}

		//Data of binary blob
		public byte[] Data{get;set;}
	}
}
