/*
 * Plain holder for one parsed hex record; ToString formats it for printing, showing Data via
 * HexParser.ToHexString as space-separated uppercase bytes.
 */
using System;

namespace HexFile
{
    public struct HexRecord
    {
        public UInt32 Address;
        public HexType Type;
        public byte[] Data;
        public byte Checksum;

        public override string ToString()
        {
            return string.Format(
                "HEX record {{ address={0}, type={1}, data={2}, checksum={3} }}",
                this.Address, this.Type, HexParser.ToHexString(this.Data), this.Checksum);
        }
    }
}
