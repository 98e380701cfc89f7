/*
 * Carries a unit status flag byte, a packed list of input statuses and optional card reader data.
 * The number of inputs is not on the wire, so deserialization keeps everything after the status
 * byte and decodes it only once the count is known. That happens immediately if InputStatuses was
 * already set, and otherwise when the caller passes the count to FinalizeDeserialization. The
 * boolean properties read and write single bits of one shared flag value, and the card data and
 * key press accessors split CardReaderData by its bit count.
 */
using System;
using System.Collections.Generic;
using Minenex.Tools;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;


namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class InputStatusReplyMessage : DssMessage
    {
        /// <summary>
        /// Holds every unit and card reader flag bit. All flag properties and
        /// GetUnitStatus/SetUnitStatus work on this one value, and it is written as the first
        /// payload byte.
        /// </summary>
        private TDssInputStatusReplyFlags m_eUnitStatus = 0;
        /// <summary>
        /// Everything after the status byte from the last deserialization, kept for
        /// FinalizeDeserialization to decode.
        /// </summary>
        private byte[] m_pUnhandledBytes;


        internal InputStatusReplyMessage(TDssAddress? eAddress = null)
            : base(TDssMessageType.InputStatusReply, eAddress)
        {

        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Tamper"] = UnitTamper;
            pProperties["Initiated"] = UnitInitiated;
            pProperties["Brown out"] = BrownOut;
            pProperties["Power overload"] = ExtPowerOverload;

            pProperties["CR1 tamper"] = CardReader1Tamper;
            pProperties["CR1 com error"] = CardReader1ComError;

            pProperties["CR2 tamper"] = CardReader2Tamper;
            pProperties["CR2 com error"] = CardReader2ComError;

            // Input and card details are shown only when InputStatuses is set. This also keeps
            // GetCardData and GetKeyPresses from throwing here.
            if (InputStatuses != null)
            {
                pProperties["Inputs"] = InputStatuses;
                pProperties["Data bits"] = CardReaderDataBits;

                var pCardData = GetCardData();
                if (pCardData != null)
                    pProperties["Card data"] = pCardData;

                var pKeyPresses = GetKeyPresses();
                if (pKeyPresses != null)
                    pProperties["Key presses"] = pKeyPresses;
            }
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            pWriter.WriteByte(m_eUnitStatus);

            // The status byte has already been written when this throws.
            if (InputStatuses == null)
                throw new DssMessageMissingRequiredFields(this, "Invalid input status count");

            // Four statuses share one byte, each shifted by its position in the group. For
            // example, 10 inputs give 3 bytes, and the last byte holds only two statuses.
            for (var i = 0; i < InputStatuses.Length; i += 4)
            {
                byte iPackedBits = 0;
                for (var j = 0; j < 4; j++)
                {
                    var iStatusIndex = i + j;
                    if (iStatusIndex >= InputStatuses.Length)
                        break;

                    var iStatus = (int)InputStatuses[iStatusIndex];

                    // A negative status throws, and larger values are clamped to 255 before
                    // packing.
                    if (iStatus < 0)
                        throw new DssMessageInvalidValue(this, "Invalid input status reported.");

                    var iTrimmedStatus = (byte) iStatus.Clamp(0, 255);
                    iPackedBits |= (byte)((iTrimmedStatus & 0x11) << j);
                }
                pWriter.WriteByte(iPackedBits);
            }

            // The address byte is written even when there is no card data.
            pWriter.WriteByte(CardReaderAddress);

            // The bit count byte is written only when it is above zero, and the data only when it
            // is non-empty.
            if (CardReaderData != null)
            {
                if (CardReaderDataBits > 0)
                    pWriter.WriteByte(CardReaderDataBits);

                if (CardReaderData.Length > 0)
                    pWriter.WriteBytes(CardReaderData);
            }
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            m_eUnitStatus    = pReader.ReadByteEnum<TDssInputStatusReplyFlags>();
            // The rest of the payload is kept undecoded, because how it splits depends on the
            // input count.
            m_pUnhandledBytes = pReader.ReadByteArray(-1);

            // An InputStatuses array set before deserializing supplies the count. Otherwise the
            // statuses stay unset until FinalizeDeserialization is called.
            if(InputStatuses != null)
                FinalizeDeserialization(InputStatuses.Length);
        }

        /// <summary>
        /// Decodes the kept bytes for iInputCount inputs. It unpacks statuses from ceil(count / 4)
        /// bytes, then reads the card reader address. When the address is non-zero, it also reads a
        /// bit count and takes all remaining bytes as card data. InputStatuses and all three card
        /// reader properties are replaced.
        /// </summary>
        public void FinalizeDeserialization(int iInputCount)
        {
            var pReader = new BinaryDataReader(m_pUnhandledBytes);
            // For example, 6 inputs give ceil(1.5) = 2 bytes, read as one block.
            var iRemainingBytes = (int)Math.Ceiling(iInputCount / 4d);

            var pInputStatuses = new List<TDssInputStatus>();
            foreach (byte iBits in pReader.ReadByteArray(iRemainingBytes))
            {
                for (int i = 0; i < 4; i++)
                {
                    var iStatus = (byte)((iBits >> i) & 0x11);
                    pInputStatuses.Add((TDssInputStatus)iStatus);
                    // Stops partway through the last byte once the count is reached. For example,
                    // 6 inputs use all four positions of the first byte and two of the second.
                    if (pInputStatuses.Count == iInputCount)
                    {
                        break;
                    }
                }
            }

            InputStatuses = pInputStatuses.ToArray();

            CardReaderAddress = pReader.ReadByte();
            // An address of zero means no reader data follows. In that case the data properties
            // are reset so values from earlier use do not linger.
            if (CardReaderAddress > 0)
            {
                CardReaderDataBits = pReader.ReadByte();
                CardReaderData = pReader.ReadByteArray(-1);
            }
            else
            {
                CardReaderDataBits = 0;
                CardReaderData = null;
            }
        }

        private void SetStatusFlag(TDssInputStatusReplyFlags eFlag, bool bValue)
        {
            // Setting ORs the bit in. Clearing masks in byte width and leaves every other flag bit
            // unchanged.
            if (bValue)
                m_eUnitStatus |= eFlag;
            else
                m_eUnitStatus = (TDssInputStatusReplyFlags) ((byte) m_eUnitStatus & (byte) ~eFlag);
        }
        private bool GetStatusFlag(TDssInputStatusReplyFlags eFlag)
        {
            // Reports set if any bit of the given flag is present.
            return (((byte) m_eUnitStatus & (byte) eFlag) > 0);
        }


        public bool UnitInitiated            
        {
            get { return GetStatusFlag(TDssInputStatusReplyFlags.UnitInitiated); }
            set { SetStatusFlag(TDssInputStatusReplyFlags.UnitInitiated, value); }
        }
        public bool UnitTamper               
        {
            get { return GetStatusFlag(TDssInputStatusReplyFlags.UnitTamper); }
            set { SetStatusFlag(TDssInputStatusReplyFlags.UnitTamper, value); }
        }
        public bool BrownOut                 
        {
            get { return GetStatusFlag(TDssInputStatusReplyFlags.BrownOut); }
            set { SetStatusFlag(TDssInputStatusReplyFlags.BrownOut, value); }
        }
        public bool ExtPowerOverload         
        {
            get { return GetStatusFlag(TDssInputStatusReplyFlags.ExtPowerOverload); }
            set { SetStatusFlag(TDssInputStatusReplyFlags.ExtPowerOverload, value); }
        }

        /// <summary>
        /// The reader flags are private; callers reach them through GetReaderTamper and
        /// GetReaderComError by reader number.
        /// </summary>
        private bool CardReader1Tamper       
        {
            get { return GetStatusFlag(TDssInputStatusReplyFlags.CardReader1Tamper); }
            set { SetStatusFlag(TDssInputStatusReplyFlags.CardReader1Tamper, value); }
        }
        private bool CardReader2Tamper       
        {
            get { return GetStatusFlag(TDssInputStatusReplyFlags.CardReader2Tamper); }
            set { SetStatusFlag(TDssInputStatusReplyFlags.CardReader2Tamper, value); }
        }
        private bool CardReader1ComError     
        {
            get { return GetStatusFlag(TDssInputStatusReplyFlags.CardReader1ComError); }
            set { SetStatusFlag(TDssInputStatusReplyFlags.CardReader1ComError, value); }
        }
        private bool CardReader2ComError     
        {
            get { return GetStatusFlag(TDssInputStatusReplyFlags.CardReader2ComError); }
            set { SetStatusFlag(TDssInputStatusReplyFlags.CardReader2ComError, value); }
        }

        /// <summary>
        /// Reader 1 or 2 returns its own flag, and any other number returns true.
        /// </summary>
        public bool GetReaderComError(int iIndex)
        {
            if (iIndex == 1) return CardReader1ComError;
            return iIndex == 2 ? CardReader2ComError : true;
        }
        public bool GetReaderTamper(int iIndex)
        {
            if (iIndex == 1) return CardReader1Tamper;
            return iIndex == 2 ? CardReader2Tamper : true;
        }

        public TDssInputStatusReplyFlags GetUnitStatus()
        {
            return m_eUnitStatus;
        }  

        /// <summary>
        /// Replaces all flags at once, unlike the individual flag properties.
        /// </summary>
        public void SetUnitStatus(byte iValue)
        {
            SetUnitStatus((TDssInputStatusReplyFlags) iValue);
        }

        public void SetUnitStatus(TDssInputStatusReplyFlags eValue)
        {
            m_eUnitStatus = eValue;
        }

        public byte CardReaderAddress          { get; set; }
        public byte CardReaderDataBits         { get; set; }
        public byte[] CardReaderData           { get; set; }

        public TDssInputStatus[] InputStatuses { get; set; }

        /// <summary>
        /// Throws until InputStatuses is set. Returns CardReaderData only when the bit count is
        /// above 8, so 26 bits yields the data and 4 bits yields null.
        /// </summary>
        public byte[] GetCardData()
        {
            if (InputStatuses == null)
                throw new DssMessageMissingRequiredFields(this, "Number of inputs not defined");

            if (CardReaderDataBits == 0)    return null;
            if (CardReaderDataBits <= 8)    return null;

            return CardReaderData;
        }
        /// <summary>
        /// Throws until InputStatuses is set. Returns CardReaderData for bit counts up to 8, but
        /// logs an error and returns null when data is present with fewer than 4 bits.
        /// </summary>
        public byte[] GetKeyPresses()
        {
            if (InputStatuses == null)
                throw new DssMessageMissingRequiredFields(this, "Number of inputs not defined");

            if (CardReaderDataBits > 8)    return null;
            if (CardReaderData != null && CardReaderDataBits < 4)
            {
                DebugLog.Error("Invalid key press bit count. Bit count: {0}, Key press data: {1}", 
                            CardReaderDataBits, CardReaderData.ToHexString(" ", true, false) ?? "<null>");
                return null;
            }
            return CardReaderData;
        }
    }
}
