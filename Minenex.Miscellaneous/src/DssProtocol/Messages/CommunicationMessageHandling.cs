/*
 * DSS message classes for card reader outputs, output sets and unit information, each deriving
 * from DssMessage and overriding three hooks. SerializeMessageData writes the message body through
 * a BinaryDataWriter, and DeserializeMessageData reads it back in the same field order through a
 * BinaryDataReader. MessageDataToString adds labelled values to a property dictionary. Each
 * constructor passes its fixed TDssMessageType and an optional address to the base.
 * SetOutputsMessage keeps output values by index, and UnitInfoReplyMessage has trailing fields
 * that may be absent and are read only while bytes remain.
 */
using Minenex.Tools;
using System;
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;
using System.Linq;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	// See description in DSS.pdf

	public class SetCrOutputMessage : DssMessage
	{
		public enum TCROutputType
		{
			Green = 0, 
			Red = 1, 
			Buzzer = 2, 
		}

		public byte CardReaderAddress;
		public byte OutputIndex;
		public byte OutputValue;
		public byte Repetitions;

		internal SetCrOutputMessage(TDssAddress? eAddress = null) : base(TDssMessageType.SetCROutput, eAddress)
		{

		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["CR address"] = CardReaderAddress;
			pProperties["Output"] = OutputName(OutputIndex);
			pProperties["Value"] = OutputValue.ToHexString();
			pProperties["Repetitions"] = Repetitions;
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			pWriter.WriteByte(CardReaderAddress);
			pWriter.WriteByte(OutputIndex);
			pWriter.WriteByte(OutputValue);
			pWriter.WriteByte(Repetitions);
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			CardReaderAddress = pReader.ReadByte();
			OutputIndex = pReader.ReadByte();
			OutputValue = pReader.ReadByte();

			// A message may end after the output value; the missing repetitions byte is logged as
			// an error, and Repetitions keeps its current value rather than failing.
			if (pReader.UnreadBytes() == 0)
			{
				DebugLog.Error("{0} No repetitions in message during deserialization", this);
			}
			else
			{
				Repetitions	= pReader.ReadByte();
			}

		}

		public TCROutputType OutputType
		{
			// Casts without a range check, so index 5 gives an unnamed TCROutputType value 5.
			get { return (TCROutputType)OutputIndex; }
		}

		/// <summary>
		/// Known outputs show as name and index, such as "Red (1)"; any other index shows as the
		/// bare number.
		/// </summary>
		private string OutputName(int iIndex)
		{
			var eOutputType = (TCROutputType)iIndex;
			switch (eOutputType)
			{
				case TCROutputType.Buzzer:
				case TCROutputType.Green:
				case TCROutputType.Red:
					return string.Format("{0} ({1})", eOutputType, iIndex);

				default:
					return iIndex.ToString();
			}
		}
	}

	// ---

	[Serializable]
	public class InitInvalidOutputIndexException : DssMessageException
	{
		public InitInvalidOutputIndexException(SetOutputsMessage pMessage, string sError) : base(pMessage, sError)
		{
		}
	};

	public class SetOutputsMessage : DssMessage
	{
		/// <summary>
		/// Keyed by output index; SetOutput may add indices in any order, but serialization needs
		/// them to form 0 to Count-1.
		/// </summary>
		private Dictionary<int, byte> m_pOutputValues = new Dictionary<int, byte>();

		internal SetOutputsMessage(TDssAddress? eAddress = null) : base(TDssMessageType.SetOutputs, eAddress)
		{

		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			var pOutputs = new List<string>();

			foreach (int iOutputIndex in m_pOutputValues.Keys)
				pOutputs.Add(string.Format("[ Index {0} Value: {1} ]", iOutputIndex, m_pOutputValues[iOutputIndex]));

			pProperties["Outputs"] = pOutputs.ToArray();
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			// Writes one byte per output in index order from 0 to Count-1. Values set at indices 0
			// and 2 give Count 2, so index 1 is missing and InitInvalidOutputIndexException is
			// thrown.
			for (int i = 0; i < m_pOutputValues.Count; i++)
			{
				if (!m_pOutputValues.ContainsKey(i))
					throw new InitInvalidOutputIndexException(this, "Missing output value for output index " + i);

				pWriter.WriteByte(m_pOutputValues[i]);
			}
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			// Each remaining byte becomes the next output, starting at index 0, so three bytes
			// fill indices 0, 1 and 2.
			int iIndex = 0;

			while (pReader.UnreadBytes() > 0)
				m_pOutputValues[iIndex++] = pReader.ReadByte();
		}

		public int OutputCount
		{
			get { return m_pOutputValues.Count; }
		}

		public void SetOutput(int iOutput, byte iOutputValue)
		{
			m_pOutputValues[iOutput] = iOutputValue;
		}

		public byte GetOutputValue(int iOutputIndex)
		{
			if (!m_pOutputValues.ContainsKey(iOutputIndex))
				throw new InitInvalidOutputIndexException(this, "no such output index: " + iOutputIndex);

			return m_pOutputValues[iOutputIndex];
		}
	}

	// ---

	public class UnitInfoReplyMessage : DssMessage
	{
		internal UnitInfoReplyMessage(TDssAddress? eAddress = null) : base(TDssMessageType.UnitInfoReply, eAddress)
		{

		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Hardware"] = HardwareType;
			pProperties["Version"] = Version;
			pProperties["Inputs"] = InputCount;
			pProperties["Outputs"] = OutputCount;
			pProperties["Serialnumber"] = SerialNumber;
			pProperties["Build date"] = BuildDate;
		}

		/// <summary>
		/// The body is hardware type, major and minor version, input count and output count. An
		/// optional serial number follows as a length byte plus its bytes, then an optional build
		/// date as five bytes (year within the century, month, day, hour, minute), each passed
		/// through BCDEncode. Version must be set.
		/// </summary>
		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			if (this.Version == null)
				throw new DssMessageMissingRequiredFields(this, "Version has to be set before serialization.");

			pWriter.WriteByte(HardwareType);
			pWriter.WriteByte(Version.Major);
			pWriter.WriteByte(Version.Minor);

			pWriter.WriteByte(InputCount);
			pWriter.WriteByte(OutputCount);

			if (this.SerialNumber != null)
			{
				if (SerialNumber.Length > byte.MaxValue)
					throw new DssMessageInvalidValue(this, string.Format("Serial number must not be longer than {0} bytes", byte.MaxValue));

				pWriter.WriteByte(SerialNumber.Length);
				pWriter.WriteBytes(SerialNumber);
			}

			if (this.BuildDate != null)
			{
				// With a build date but no serial number, a zero serial length is written so the
				// date bytes still sit where the reader looks for them.
				if (this.SerialNumber == null)
					pWriter.WriteByte(0);

				// Only years from 2000 up pass this check; the year is then stored as Year % 100,
				// and the reader adds 2000 back.
				if (BuildDate.Value.Year < 2000)
					throw new DssMessageInvalidValue(this, "Build date year must not be less than 2000");

				var iYear = BuildDate.Value.Year % 100;
				var iMonth = BuildDate.Value.Month;
				var iDay = BuildDate.Value.Day;
				var iHour = BuildDate.Value.Hour;
				var iMinute = BuildDate.Value.Minute;

				pWriter.WriteByte(iYear.BCDEncode());
				pWriter.WriteByte(iMonth.BCDEncode());
				pWriter.WriteByte(iDay.BCDEncode());
				pWriter.WriteByte(iHour.BCDEncode());
				pWriter.WriteByte(iMinute.BCDEncode());
			}
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			HardwareType = pReader.ReadByteEnum<TDssHwType>();

			var iMajor = pReader.ReadByte();
			var iMinor = pReader.ReadByte();

			Version = new Version(iMajor, iMinor);

			InputCount = pReader.ReadByte();
			OutputCount = pReader.ReadByte();

			// Cleared on every read so a value from an earlier read is not kept when the message
			// omits it; a serial length of 0 also leaves it null.
			SerialNumber = null;

			int iUnread = pReader.UnreadBytes();

			if (iUnread > 0)
			{
				var	iSerialNumberLength = pReader.ReadByte();

				if (iSerialNumberLength > 0)
					SerialNumber = pReader.ReadByteArray(iSerialNumberLength);

				// BuildDate is cleared only here, when a serial length byte is present.
				BuildDate = null;

				iUnread = pReader.UnreadBytes();
				// Any byte after the serial number starts the five date bytes; seconds are set to
				// 0, and new DateTime throws ArgumentOutOfRangeException for a decoded date that
				// cannot exist.
				if (iUnread > 0)
				{
					var pDate = pReader.ReadByteArray(5);

					var iYear = pDate[0].BCDDecode() + 2000;
					var iMonth = pDate[1].BCDDecode();
					var iDay = pDate[2].BCDDecode();
					var iHour = pDate[3].BCDDecode();
					var iMinute = pDate[4].BCDDecode();

					BuildDate = new DateTime(iYear, iMonth, iDay, iHour, iMinute, 0);

					// Bytes past the date are read and not used.
					if (pReader.UnreadBytes() > 0)
						pReader.ReadByteArray();
				}
			}
		}

		public TDssHwType HardwareType
		{
			get;
			set;
		}

		public Version Version
		{
			get;
			set;
		}

		public int InputCount
		{
			get;
			set;
		}

		public int OutputCount
		{
			get;
			set;
		}

		public byte[] SerialNumber
		{
			get;
			set;
		}

		public DateTime? BuildDate
		{
			get;
			set;
		}
	}
}
