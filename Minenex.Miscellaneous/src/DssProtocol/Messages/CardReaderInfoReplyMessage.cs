using System;
using System.Collections.Generic;

using Minenex.Tools.DataStructures;

using Minenex.Miscellaneous.DssProtocol;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    /// <summary>
    /// Reply describing the two card reader ports: type, 6-byte firmware version, output count,
    /// plus optional text display size.
    /// </summary>
    public class CardReaderInfoReplyMessage : DssMessage
    {
        /// <summary>
        /// Card reader from the first port. 
        /// </summary>
        public TDssCardReaderType CardReader1Type { get; set; }

        /// <summary>
        /// Card reader from the second port. 
        /// </summary>
        public TDssCardReaderType CardReader2Type { get; set; }

        /// <summary>
        /// Firmware version (6 bytes).
        /// </summary>
        public byte[] CardReader1Version { get; set; }

        /// <summary>
        /// Firmware version (6 bytes).
        /// </summary>
        public byte[] CardReader2Version { get; set; }

        /// <summary>
        /// Number of outputs; Weigand readers support max 2 outputs.
        /// </summary>
        public int CardReader1OutputCount { get; set; }

        /// <summary>
        /// Number of outputs; Weigand readers support max 2 outputs.
        /// </summary>
        public int CardReader2OutputCount { get; set; }


        /// <summary>
        /// Keypad readers can support lcd text presentation.
        /// When card reader supports text support this specifies count of columns.
        /// </summary>
        public int TextColumns { get; set; }

        /// <summary>
        /// Keypad readers can support lcd text presentation.
        /// When card reader supports text support this specifies count of rows.
        /// </summary>
        public int TextRows { get; set; }

        internal CardReaderInfoReplyMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CrInfoReply, eAddress)
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["CR1 type"] = CardReader1Type;
            pProperties["CR1 version"] = CardReader1Version;
            pProperties["CR1 outputs"] = CardReader1OutputCount;

            pProperties["CR2 type"] = CardReader2Type;
            pProperties["CR2 version"] = CardReader2Version;
            pProperties["CR2 outputs"] = CardReader2OutputCount;

            pProperties["Text cols"] = TextColumns;
            pProperties["Text rows"] = TextRows;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            pWriter.WriteByte(CardReader1Type);
            pWriter.WriteByte(CardReader2Type);
            // Versions go out as they are, with no length check, so they must be 6 bytes to match
            // the fixed 6-byte reads on the receiving side.
            pWriter.WriteBytes(CardReader1Version);
            pWriter.WriteBytes(CardReader2Version);
            pWriter.WriteByte(CardReader1OutputCount);
            pWriter.WriteByte(CardReader2OutputCount);

            // Columns and rows are written only when positive; columns are also written when only
            // rows are positive, so the reader does not take the rows byte as columns.
            if (TextColumns > 0 || TextRows > 0)
                pWriter.WriteByte(TextColumns);
            if (TextRows > 0)
                pWriter.WriteByte(TextRows);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            CardReader1Type = pReader.ReadByteEnum<TDssCardReaderType>();
            CardReader2Type = pReader.ReadByteEnum<TDssCardReaderType>();
            CardReader1Version = pReader.ReadByteArray(6);
            CardReader2Version = pReader.ReadByteArray(6);
            CardReader1OutputCount = pReader.ReadByte();
            CardReader2OutputCount = pReader.ReadByte();

            // Older replies may stop after the output counts; missing text sizes keep their
            // current values.
            if(pReader.UnreadBytes() > 0)
                TextColumns = pReader.ReadByte();
            if(pReader.UnreadBytes() > 0)
                TextRows = pReader.ReadByte();
        }

        /// <summary>
        /// Port indexes are 1-based; any index other than 1 or 2 gives None.
        /// </summary>
        public TDssCardReaderType GetReaderType(int iIndex)
        {
            if (iIndex == 1)
                return CardReader1Type;
            else if (iIndex == 2)
                return CardReader2Type;

            return TDssCardReaderType.None;
        }

        public void SetReaderType(int iIndex, TDssCardReaderType eType)
        {
            if (iIndex == 1)
                CardReader1Type = eType;
            else if (iIndex == 2)
                CardReader2Type = eType;
        }


        public byte[] GetReaderVersion(int iIndex)
        {
            if (iIndex == 1)
                return CardReader1Version;
            else if (iIndex == 2)
                return CardReader2Version;

            return null;
        }

        /// <summary>
        /// A null version is accepted and clears it; any other length than 6 throws.
        /// </summary>
        public void SetReaderVersion(int iIndex, byte[] pVersion)
        {
            if(pVersion != null && pVersion.Length != 6)
                throw new InvalidOperationException("Version of vard reader must be 6 bytes");
            if (iIndex == 1)
                CardReader1Version = pVersion;
            else if (iIndex == 2)
                CardReader2Version = pVersion;
        }

        public int GetReaderOutputCount(int iIndex)
        {
            if (iIndex == 1)
                return CardReader1OutputCount;
            else if (iIndex == 2)
                return CardReader2OutputCount;

            return 0;
        }

        public void SetReaderOutputCount(int iIndex, int iCount)
        {
            if (iIndex == 1)
                CardReader1OutputCount = iCount;
            else if (iIndex == 2)
                CardReader2OutputCount = iCount;
        }
    }
}
