using System.Collections.Generic;
using System.Linq;
using Minenex.Miscellaneous.AperioProtocol;
using Xunit;
using Slave = Minenex.Miscellaneous.AperioProtocol.AperioMessageFactory.SlaveReplies;

namespace Proofs.Tests.Miscellaneous
{
    public class AperioTests
    {
        const TAperioAddress LOCK = TAperioAddress.Address3, MASTER = TAperioAddress.BusMaster;

        static List<AperioMessage> Decode(MessageDecoder pDecoder, IEnumerable<byte> pBytes)
        {
            return pBytes.Select(pDecoder.AddByte).Where(m => m != null).ToList();
        }

        [Fact]
        public void Messages_EncodeAndDecodeBack()
        {
            // STX, escaped (dest, src, len, cmd, data, BCC), ETX; 0x03 is escaped as 1B 83.
            AperioMessage pResult = Slave.Result(LOCK, MASTER, TAperioMessageType.Reset, TAperioResult.OkPending);
            Assert.Equal(new byte[] { 0x02, 0x00, 0x1B, 0x83, 0x1B, 0x83, 0x28, 0x30, 0x01, 0x19, 0x03 }, pResult.Encode());
            Assert.Equal(new byte[] { 0x02, 0x1B, 0x83, 0x00, 0x00, 0x1B, 0x83, 0x03 }, AperioMessageFactory.Common.Poll(MASTER, LOCK).Encode());

            var pMessages = new[] {
                pResult,
                Slave.GetLockState(LOCK, MASTER, TAperioLockState.Locked),
                Slave.GetDoorState(LOCK, MASTER, true),
                Slave.GetTamperMessage(LOCK, MASTER, true),
                Slave.GetHandleInsideState(LOCK, MASTER, true),
                Slave.GetEgressButtonState(LOCK, MASTER, false),
                Slave.Keypad(LOCK, MASTER, TAperioDoorSide.Outside, new byte[] { 1, 2, 3, 0x1B }),
                Slave.Credential(LOCK, MASTER, TAperioDoorSide.Inside, new CredentialBlock { Type = TAperioBlockType.MifareUID, NumberOfBytes = 4, NumberOfBits = 32, Data = new byte[] { 0x02, 0x03, 0x1B, 0x04 } }),
                Slave.MIFARECredential(LOCK, MASTER, 32, new byte[] { 1, 2, 3, 4 }, true),
                Slave.MIFARECredentialWithSectorData(LOCK, MASTER, TAperioDoorSide.Inside, TAperioCardType.MIFAREClassic1K, new byte[] { 0xAA, 0xBB, 0xCC, 0xDD }, new byte[] { 9, 8 }, true),
                Slave.GetEvent(LOCK, MASTER, 1, 2),
            };
            var pDecoder = new MessageDecoder();
            var pDecoded = Decode(pDecoder, pMessages.SelectMany(m => m.Encode()));
            Assert.Equal(pMessages.Length, pDecoded.Count);
            for (int i = 0; i < pMessages.Length; i++)
            {
                Assert.Equal((pMessages[i].Destination, pMessages[i].Source, pMessages[i].Command), (pDecoded[i].Destination, pDecoded[i].Source, pDecoded[i].Command));
                // The data comes back as it was, with no byte added after it.
                Assert.Equal(pMessages[i].Data, pDecoded[i].Data);
            }
            // Builders' payloads: reversed UID right-aligned in 7 bytes, reversed MIFARE data.
            Assert.Equal(new byte[] { (byte)TAperioCardType.MIFAREClassic1K, 4, 0, 0, 0, 0xDD, 0xCC, 0xBB, 0xAA, 0, 0, 2, 9, 8 }, pMessages[9].Data);
            Assert.Equal(new byte[] { 32, 4, 3, 2, 1 }, pMessages[8].Data);
            Assert.Equal(new byte[] { 0x02, 0x00, 0x00, 0x04, 32 }, pMessages[7].Data.Skip(13).Take(5));
            // The event carries its type and both data index bytes; Secured is a state of its own.
            Assert.Equal(new byte[] { 1, 1, 2 }, pMessages[10].Data.Skip(6));
            Assert.Equal(new byte[] { 3 }, Slave.GetLockState(LOCK, MASTER, TAperioLockState.Secured).Data);
            Assert.Null(Slave.Keypad(LOCK, MASTER, TAperioDoorSide.Outside, new byte[0]));

            // A poll comes back as a poll with no data; a frame too short to hold a header or with
            // a wrong BCC is dropped, and the decoder goes on with the next frame.
            var pPoll = Assert.Single(Decode(pDecoder, AperioMessageFactory.Common.Poll(MASTER, LOCK).Encode()));
            Assert.Equal((TAperioMessageType.Poll, LOCK, MASTER), (pPoll.Command, pPoll.Destination, pPoll.Source));
            Assert.Empty(Decode(pDecoder, new byte[] { 0x02, 0x01, 0x03 }));
            Assert.Empty(Decode(pDecoder, new byte[] { 0x02, 0x00, 0x1B, 0x83, 0x1B, 0x83, 0x28, 0x30, 0x01, 0x18, 0x03 }));
            Assert.Single(Decode(pDecoder, pResult.Encode()));
        }
    }
}
