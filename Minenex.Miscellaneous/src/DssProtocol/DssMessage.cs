/*
 * Base class for DSS protocol messages. A frame is an address byte, then a type byte unless the
 * message is a poll, then message data that subclasses write and read through SerializeMessageData
 * and DeserializeMessageData. Deserialize checks the type byte and that the subclass read every
 * byte. Both directions let DSS message exceptions pass and wrap any other failure in
 * UnhandledDssMessageException. AppendChecksum is a separate step that adds a CRC8 byte to
 * serialized output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Minenex.Tools.Algorithms;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;

namespace Minenex.Miscellaneous.DssProtocol {
  public abstract class DssMessage {
    private TDssAddress? m_eAddress;
    private byte? m_iCrc;
    private TDssMessageType m_eType;

    public TDssMessageType Type { get {return m_eType;} }

    /// <summary>
    /// Reading an unset address throws InvalidMessageAddressException; ToString reads the field
    /// directly instead, because the exception constructors call ToString.
    /// </summary>
    public TDssAddress Address { get {if (!m_eAddress.HasValue) throw new InvalidMessageAddressException(this, "Address not set"); return m_eAddress.Value;} set {m_eAddress = value;} }

    public bool AddressIncludedInCRC = true;

    public byte? CRC { get {return m_iCrc;} set {m_iCrc = value;} }

    public byte[ ] DeserializedFrom { get; set; }


    protected DssMessage(TDssMessageType eType, TDssAddress? eAddress) {
      m_eType = eType;
      m_eAddress = eAddress;
    } // End of ctor


    public void Deserialize(byte[ ] pData) {
      if (pData == null)
        throw new ArgumentNullException("pData");

      DeserializedFrom = pData;

      try {
        // An empty array leaves address and type as they were, but it is still stored in
        // DeserializedFrom.
        if (pData.Length == 0)
          return;

        m_eAddress = (TDssAddress)pData[ 0 ];

        // A lone address byte makes the message a poll, whatever type it was created with;
        // Serialize writes polls the same way, with no type byte.
        if (pData.Length == 1) {
          // Poll
          m_eType = TDssMessageType.Poll;
        } else {
          // An Unknown type accepts whatever type byte arrives; any other type must match the
          // second byte.
          if (m_eType != (TDssMessageType)pData[ 1 ] && m_eType != TDssMessageType.Unknown) // In case some messags will be added with no type (subclasses)
            throw new DssDeserializationException(pData, string.Format("Can't be deserialized to a message of type: {0}", m_eType));


          // Subclass data starts at offset 2, after the address and type bytes.
          BinaryDataReader pReader = new BinaryDataReader(pData, 2);
          
          DeserializeMessageData(pReader);

          int iBytesUnread = pReader.UnreadBytes( );
          // Leftover bytes mean the frame is longer than the subclass expects, so they are
          // rejected rather than ignored.
          if (iBytesUnread > 0) {
            string sError = string.Format("{0} not fully deserialized. Unread bytes({1}): {2}.", ToString( ), iBytesUnread, pData.ToHexString( ));
            throw new InvalidDssMessageLengthException(this, sError);
          }
        }
      } catch (DssMessageException) {
        // DSS message exceptions, including those thrown above, propagate unchanged; anything else
        // is wrapped with this message attached.
        throw;
      } catch (Exception ex) {        
        throw new UnhandledDssMessageException(this, "Message deserialization failed", ex);
      }
    } // End of Deserialize method


    public byte[ ] Serialize(TDssAddress? eAddress = null) {
      try {
        BinaryDataWriter pWriter = new BinaryDataWriter();
        // An explicit address overrides the stored one for this call only and does not change
        // m_eAddress.
        TDssAddress? eRealAddress = eAddress ?? m_eAddress;
        if (!eRealAddress.HasValue)
          throw new InvalidMessageAddressException(this);

        pWriter.WriteByte(eRealAddress.Value);

        if (m_eType != TDssMessageType.Poll)
          pWriter.WriteByte(m_eType);

        SerializeMessageData(pWriter);

        return pWriter.GetBytes( );
      } catch (DssMessageException) {
        throw;
      } catch (Exception ex) {
        throw new UnhandledDssMessageException(this, "Message serialization failed", ex);
      }
    } // End of Serialize method


    protected abstract void MessageDataToString(Dictionary<string, object> pProperties);


    public override string ToString() {
      StringBuilder pSB = new StringBuilder();
      string sAddress = m_eAddress.HasValue ? m_eAddress.Value.ToString() : "<unset>";
      // Type bytes outside the enum show as <unknown: n>, and the raw hex byte is appended either
      // way.
      string sType = Enum.IsDefined(typeof(TDssMessageType), m_eType) ? m_eType.ToString() : string.Format("<unknown: {0}>", m_eType);

      Dictionary<string, object> pProperties = new Dictionary<string, object>();
      MessageDataToString(pProperties);
      pSB.AppendFormat("DssMessage {{ address: {0}, type: {1} (0x{2})", sAddress, sType, ((byte)m_eType).ToString("X2"));

      string sData = ((IDictionary<string, object>)pProperties).DumpToString();
      if (!string.IsNullOrEmpty(sData))
        pSB.AppendFormat(" {0}", sData);

      pSB.Append(" }");

      return pSB.ToString();
    } // End of ToString method


    protected string FMT(string sMessage) {
      return string.Format("{0}: {1}", ToString(), sMessage);
    } // End of FMT method


    protected abstract void SerializeMessageData(BinaryDataWriter pWriter);


    protected abstract void DeserializeMessageData(BinaryDataReader pReader);


    public static byte[ ] AppendChecksum(byte[ ] pData, bool bAddressIncluded) {
      if (pData == null)
        throw new ArgumentNullException("pData");

      // An empty array is returned as is, with no checksum; otherwise a new array one byte longer
      // is built.
      if (pData.Length > 0) {
        List<byte> pList = new List<byte>(pData);

        byte iCRC;
        // Without the address, the CRC covers bytes 1 onward: for a 3-byte frame that is 2 bytes,
        // and the result has 4 bytes.
        if (bAddressIncluded)
          iCRC = CRC8.DallasMaxim.Checksum(pData);
        else
          iCRC = CRC8.DallasMaxim.Checksum(pData, 1, pData.Length - 1);

        pList.Add(iCRC);
        pData = pList.ToArray( );
      }
      return pData;
    } // End of AppendChecksum method

  } // End of DssMessage class

} // End of Minenex.Miscellaneous.DssProtocol namespace
