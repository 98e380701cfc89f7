/*
 * Carries the reply to a bootloader command: a result byte and optional trailing data. A payload
 * with no bytes at all is read as an empty poll reply with null data, and Data then returns null.
 * Like the command message, its address is left out of the CRC.
 */
using System.Collections.Generic;
using System.Linq;

using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class BootloaderDataReplyMessage : DssMessage
    {
        public TBootloaderDataReplyResult Result { get; set; }
        /// <summary>
        /// This list becomes null after an empty poll reply is parsed. AddData appends to it, so it
        /// relies on the list being non-null.
        /// </summary>
        private List<byte> m_pData = new List<byte>();

        internal BootloaderDataReplyMessage(TDssAddress? eAddress = null) : base(TDssMessageType.BootloaderDataReply, eAddress)
        {
            // Not included in CRC calc!
            AddressIncludedInCRC = false;
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            string sData = "<unset>";
            if(m_pData != null && m_pData.Count > 0)
                sData = m_pData.ToArray().ToHexString();

            pProperties["Result"] = Result;
            pProperties["Data"] = sData;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            pWriter.WriteByte(Result);
            // Data returns either a new array or null, so trailing bytes are written only while
            // the list exists. An empty list adds nothing after the result byte.
            if(Data != null)
                pWriter.WriteBytes(Data);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            if (pReader.UnreadBytes() == 0)
            {
                Result = TBootloaderDataReplyResult.EmptyPollReply;
                m_pData = null;
            }
            else
            {
                Result = pReader.ReadByteEnum<TBootloaderDataReplyResult>();
                // When only the result byte is present, the existing data list is kept rather than
                // replaced.
                if (pReader.UnreadBytes() > 0)
                {
                    m_pData = new List<byte>();
                    m_pData.AddRange(pReader.ReadByteArray(-1));
                }
            }
        }

        public void AddData(byte[] pData)
        {
            m_pData.AddRange(pData);
        }

        /// <summary>
        /// Returns a copy, so changes to the returned array do not reach the message.
        /// </summary>
        public byte[] Data
        {
            get { return m_pData != null ? m_pData.ToArray() : null; }
        }
    }
}
