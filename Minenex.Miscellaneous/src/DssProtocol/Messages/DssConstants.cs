/*
 * Byte-sized enumerations for input status bits, the handshake method and routed-unit event kinds.
 */
namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    /// <summary>
    /// Distinct bits combine in one byte, e.g. UnitTamper|BrownOut is 17.
    /// </summary>
    [System.Flags]
    public enum TDssInputStatusReplyFlags : byte
    {
        UnitTamper = 1,
        CardReader1Tamper = 2,
        CardReader2Tamper = 4,
        ExtPowerOverload = 8,
        BrownOut = 16,
        CardReader1ComError = 32,
        CardReader2ComError = 64,
        UnitInitiated = 128,
    }

    public enum TDssHandshakeMethod : byte
    {
        AES128 = 0,
    }

    /// <summary>
    /// Implicit values run 0 to 5 in declaration order.
    /// </summary>
    public enum TRoutedUnitEvent : byte
    {
        Added,
        Removed,
        NotResponding,
        HandshakeFailed,
        ScramblingError,
        InvalidReplies,
    }
}
