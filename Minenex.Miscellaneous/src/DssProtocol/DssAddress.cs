/*
 * Converts DSS addresses between a plain value of 0 to 15 and a one-byte form whose high nibble is
 * the value and whose low nibble is its complement. It also turns addresses into display text.
 * Encode and Decode wrap the byte versions for the TDssAddress enum, and AddressToString decodes
 * the named addresses into a 1-based label.
 */
namespace Minenex.Miscellaneous.DssProtocol {
  public static class DssAddress {
    public static TDssAddress Encode(byte iAddress) {
      return (TDssAddress)EncodeByte(iAddress);
    }


    public static TDssAddress Encode(int iAddress) {
      // The checked cast throws OverflowException for values outside 0 to 255 before EncodeByte
      // sees them.
      return Encode(checked((byte)iAddress));
    }


    public static byte EncodeByte(byte iAddress) {
      byte iLow = (byte)(iAddress & 0x0F);
      byte iHigh = (byte)((iAddress & 0xF0) >> 4);

      if (iAddress > 0 && iLow == iHigh)
        return iAddress; // Already encoded

      // From here on only 0 to 15 can be encoded; larger values that failed the equal-nibble test
      // above throw.
      if (iAddress > 0x0F)
        throw new System.InvalidOperationException(string.Format("Unable to encode DSS address (it may already be encoded): 0x{0}", iAddress.ToString("X2")));

      // The high nibble takes the value and the low nibble its complement: 3 gives 0x30 + 0x0C =
      // 0x3C, and 0 gives 0x0F.
      return (byte)((iLow << 4) + (0x0F - iLow));
    } // End of EncodeByte method


    public static byte Decode(TDssAddress eAddress) {
      return DecodeByte((byte)eAddress);
    } // End of Decode method


    public static byte DecodeByte(byte iAddress) {
      byte iLow = (byte)(iAddress & 0x0F);
      byte iHigh = (byte)((iAddress & 0xF0) >> 4);

      if (iAddress > 0 && iLow == iHigh)
        return iAddress; // Already decoded

      // The low nibble must be the bitwise complement of the high one; for 0x3C, ~3 & 0x0F is 0xC,
      // so 3 is returned.
      if ((~iHigh & 0x0F) != iLow)
        throw new System.InvalidOperationException(string.Format("Unable to decode DSS address (nibbles does not match): 0x{0}", iAddress.ToString("X2")));

      return iHigh;
    } // End of DecodeByte method


    public static string AddressToString(TDssAddress eAddress) {
      switch (eAddress) {
      case TDssAddress.Address1:
      case TDssAddress.Address2:
      case TDssAddress.Address3:
      case TDssAddress.Address4:
      case TDssAddress.Address5:
      case TDssAddress.Address6:
      case TDssAddress.Address7:
      case TDssAddress.Address8:
      case TDssAddress.Address9:
      case TDssAddress.Address10:
      case TDssAddress.Address11:
      case TDssAddress.Address12:
      case TDssAddress.Address13:
      case TDssAddress.Address14:
      case TDssAddress.Address15: {
          // Labels are 1-based, so a decoded value of 2 reads "Address 3".
          return string.Format("Address {0}", (int)Decode(eAddress) + 1);
        }
      case TDssAddress.EndOfPoll:
        return "End of poll/broadcast";

      case TDssAddress.Invalid:
        return "Invalid address";

      default:
        return eAddress.ToString();
      }
    }

  } // End of DssAddress class
} // End of Minenex.Miscellaneous.DssProtocol namespace
