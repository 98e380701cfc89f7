/*
 * Names the record type byte values of Intel HEX file records.
 */
namespace HexFile
{
    public enum HexType : byte
    {
        Data    = 0,
        EOF     = 1,
        ExtendedSegmentAddress  = 2,
        StartSegmentAddress     = 3,
        ExtendedLinearAddress   = 4,
        StartLinearAddress      = 5,
    }
}
