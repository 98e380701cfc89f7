/*
 * Carries an analog status reply: one unit status byte followed by one byte per input, indexed by
 * port id. The status byte is written first, and every remaining byte of the payload is read back
 * as input values, so the number of values comes from the payload length alone. SetInputValues
 * replaces the whole list, and GetInputValues returns a copy of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages 
{
    public sealed class AnalogStatusReplyMessage : DssMessage 
    {
        /// <summary>
        /// Stays 0x00 unless it is set through the obsolete UnitStatus property or read from a
        /// payload. It is still serialized as the first payload byte either way.
        /// </summary>
        private byte m_iUnitStatus = 0x00;

        /// <summary>
        /// Input values indexed by port id.
        /// </summary>
        private List<byte> m_pAnalogValues = new List<byte>();

        internal AnalogStatusReplyMessage(TDssAddress? eAddress = null) : base(TDssMessageType.AnalogStatusReply, eAddress) 
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
#pragma warning disable 0618
            pProperties["Unit status (deprecated)"] = m_iUnitStatus;
#pragma warning restore 0618
            if (m_pAnalogValues != null)
                pProperties["Values"] = String.Join(" ", m_pAnalogValues.ConvertAll<string>(x => x.ToString()).ToArray()); 
            else
                pProperties["Values"] = null;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            pWriter.WriteByte(m_iUnitStatus);
            pWriter.WriteBytes(m_pAnalogValues.ToArray());
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            m_iUnitStatus = pReader.ReadByte();
            m_pAnalogValues.Clear();
            // The -1 length takes the rest of the payload here, so a reply holding only the status
            // byte yields an empty value list.
            m_pAnalogValues.AddRange(pReader.ReadByteArray(-1));
        }

        [Obsolete("This field is no longer in use by DSS hardware. The value should be 0x00")]
        public byte UnitStatus
        {
            get { return m_iUnitStatus; }
            set { m_iUnitStatus = value; }
        }


        public void SetInputValues(byte[] pValues)
        {
            m_pAnalogValues.Clear();
            m_pAnalogValues.AddRange(pValues);
        }

        public byte[] GetInputValues()
        {
            return m_pAnalogValues.ToArray();
        }

        /// <summary>
        /// A port id at or beyond the number of received values yields 0x00. For example, with
        /// three values, port 3 returns 0x00.
        /// </summary>
        public byte GetInputValue(int iPortID)
        {
            if (m_pAnalogValues == null)
                return 0x00;

            if (iPortID >= m_pAnalogValues.Count)
                return 0x00;

            return m_pAnalogValues[iPortID];
        }
    }
}
