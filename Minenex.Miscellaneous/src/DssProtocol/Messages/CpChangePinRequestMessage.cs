/*
 * Carries a PIN change request with the old and new PINs as byte arrays. Both lengths are packed
 * into one leading byte, the old PIN length in the low four bits and the new in the high four. The
 * old PIN bytes and then the new PIN bytes follow it.
 */
using System.Collections.Generic;

using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class CpChangePinRequestMessage : DssMessage 
    {
        public byte[] OldPin { get; set; }
        public byte[] NewPin { get; set; }

        internal CpChangePinRequestMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CpChangePinRequest, eAddress) 
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            // Only the lengths appear, as asterisks, so the PIN bytes never reach the string form.
            pProperties["Old PIN"] = OldPin != null ? new string('*', OldPin.Length) : "<unset>";
            pProperties["New PIN"] = NewPin != null ? new string('*', NewPin.Length) : "<unset>";
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter) 
        {
            if (OldPin == null)
                throw new DssMessageMissingRequiredFields(this, "Old pin has to be set before serializing");
            if (NewPin == null)
                throw new DssMessageMissingRequiredFields(this, "New pin has to be set before serializing");

            int oldPinSize = OldPin.Length;
            int newPinSize = NewPin.Length;

            // For example, a 4-byte old PIN and a 6-byte new PIN give 4 | 6 << 4 = 0x64. Each
            // length must be at most 15 to fit its four bits.
            int iStackedSize = oldPinSize & 15 | (newPinSize & 15) << 4;
            pWriter.WriteByte(iStackedSize);
            pWriter.WriteBytes(OldPin);
            pWriter.WriteBytes(NewPin);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            byte iStackedSize = pReader.ReadByte();
            // From 0x64 this gives 4 bytes of old PIN and 6 bytes of new PIN, read in that order.
            int iOldPinSize = iStackedSize & 0xF;
            int iNewPinSize = (iStackedSize >> 0x4) & 0xF;

            OldPin = pReader.ReadByteArray(iOldPinSize);
            NewPin = pReader.ReadByteArray(iNewPinSize);
        }
    }
}
