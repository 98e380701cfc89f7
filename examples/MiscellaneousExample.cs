/*
 * Builds a control-panel alarm reply for address 2 and serializes it. It then appends a checksum
 * to form the frame, scrambles the bytes, and passes them through ScrambleData again before
 * deserializing the message back.
 */
using System;
using Minenex.Miscellaneous.DssProtocol;
using Minenex.Tools.Extensions;

namespace Examples
{
    /// <summary>
    /// Minenex.Miscellaneous: a DSS control-panel message built, serialized with its checksum,
    /// scrambled for the wire and read back.
    /// </summary>
    public static class MiscellaneousExample
    {
        public static void Main()
        {
            var pMessage = DssMessageFactory.MasterCommandsControlPanel.AlarmReplyMessage(DssAddress.Encode(2), 1234, true);
            byte[] pBytes = pMessage.Serialize();
            byte[] pFrame = DssMessage.AppendChecksum(pBytes, true);
            Console.WriteLine("Message: {0}", pMessage);
            Console.WriteLine("Frame:   {0}", pFrame.ToHexString(" "));

            // Both offsets start equal and each is passed by ref, so the sending and receiving
            // sides each keep their own running offset.
            int iSend = DssScrambling.CalculateScramblingOffset(0, 17, 42), iReceive = iSend;
            byte[] pScrambled = DssScrambling.ScrambleData(0, pBytes, ref iSend);
            Console.WriteLine("Scrambled: {0}", pScrambled.ToHexString(" "));

            // The checksum handed to Deserialize is the frame's last byte.
            DssMessage pBack = DssMessageFactory.Deserialize(DssScrambling.ScrambleData(0, pScrambled, ref iReceive), pFrame[pFrame.Length - 1]);
            Console.WriteLine("Read back: {0}", pBack);
        }
    }
}
