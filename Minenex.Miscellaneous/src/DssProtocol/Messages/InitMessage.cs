/*
 * Carries unit initialisation settings: six single-byte fields followed by three limit bytes per
 * input. Input limits are kept in a dictionary keyed by input index, filled by SetInputLimits or
 * by deserialization. The input count is never sent; the reader derives it from the bytes left
 * after the fixed header. Serialization requires the indices to run without gaps from zero.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;


namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class InitMessage : DssMessage
    {
        /// <summary>
        /// Each value is a three-byte array. Every path that stores into this dictionary stores
        /// exactly three bytes.
        /// </summary>
        private Dictionary<int, byte[]> m_pInputLimits = new Dictionary<int, byte[]>();

        internal InitMessage(TDssAddress? eAddress = null) 
            : base(TDssMessageType.Init, eAddress)
        {

        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            var pStrings = new List<string>();
            foreach (var iIndex in m_pInputLimits.Keys)
            {
                var pValue = m_pInputLimits[iIndex];
                // Indexing three bytes holds for every entry, because only three-byte arrays are
                // ever stored.
                pStrings.Add(string.Format("[ Index {0}, Values {1},{2},{3} ]", iIndex, pValue[0], pValue[1], pValue[2]));
            }
            pProperties["Scrambling index"]   = ScramblingIndex.ToHexString(true);
            pProperties["Output frequency"]   = OutputFrequency;
            pProperties["Input sample time"]  = InputSampleTime;
            pProperties["Input tolerance"]    = InputTolerance;
            pProperties["Input limits"]       = pStrings.ToArray();
            pProperties["Card reader type"]   = CardReaderType;
            pProperties["Next poll address"]  = NextPollAddress;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            pWriter.WriteByte(ScramblingIndex);
            pWriter.WriteByte(OutputFrequency);
            pWriter.WriteByte(InputSampleTime);
            pWriter.WriteByte(InputTolerance);
            pWriter.WriteByte((byte)CardReaderType);
            pWriter.WriteByte((byte)NextPollAddress);

            // Indices 0 to Count-1 are expected. With limits set for 0, 1 and 3, Count is 3 and
            // the loop throws at index 2, even though index 3 exists.
            for (var i = 0; i < m_pInputLimits.Count; i++)
            {
                if (m_pInputLimits.ContainsKey(i) == false)
                    throw new InitInvalidInputIndexException(this, "Missing Input Limits for input index " + i);

                var pLimits = m_pInputLimits[i];
                pWriter.WriteBytes(pLimits);
            }
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            ScramblingIndex = pReader.ReadByte();
            OutputFrequency = pReader.ReadByte();
            InputSampleTime = pReader.ReadByte();
            InputTolerance  = pReader.ReadByte();
            CardReaderType  = (TDssCardReaderType)pReader.ReadByte();
            NextPollAddress = pReader.ReadByteEnum<TDssAddress>();

            var iLeftOver = pReader.UnreadBytes();
            // Bytes left over beyond a multiple of three are not read. For example, 7 remaining
            // bytes give 2 inputs and one unread byte.
            var iInputCount = iLeftOver / 3;

            for (var i = 0; i < iInputCount; i++)
            {
                var pLimit = pReader.ReadByteArray(3);
                // Indices are assigned from zero and overwrite limits already stored there. The
                // dictionary is not cleared, so higher indices set earlier remain.
                m_pInputLimits[i] = pLimit;
            }

        }

        /// <summary>
        /// Replaces any earlier limits for the same index. A negative or gapped index is accepted
        /// here, but it makes serialization throw.
        /// </summary>
        public void SetInputLimits(int iInputIndex, byte iLimitA, byte iLimitB, byte iLimitC)
        {
            m_pInputLimits[iInputIndex] = new byte[]{iLimitA,iLimitB,iLimitC};
        }

        /// <summary>
        /// Returns the stored array itself, so changing its bytes changes what is serialized.
        /// </summary>
        public byte[] GetInputLimits(int iInputIndex)
        {
            if (m_pInputLimits.ContainsKey(iInputIndex) == false)
                throw new InitInvalidInputIndexException(this, "No such input index: " + iInputIndex);

            return m_pInputLimits[iInputIndex];
        }

        /// <summary>
        /// Counts stored entries, not the highest index plus one.
        /// </summary>
        public int InputCount           { get { return m_pInputLimits.Count; } }

        public TDssAddress NextPollAddress     { get; set; }

        public byte InputTolerance      { get; set; }
        public byte InputSampleTime     { get; set; }
        public byte OutputFrequency     { get; set; }
        public byte ScramblingIndex     { get; set; }

        public TDssCardReaderType CardReaderType { get; set; }
    }

}
