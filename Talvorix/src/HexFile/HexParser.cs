/*
 * Turns text lines of hex records into HexRecord values and extracts their payload bytes.
 * ParseHexFile and ParseHexData send each trimmed line, in order, to ParseHexRecord, which checks
 * the line's shape with ValidHexRecord before slicing fixed fields and verifies its checksum
 * afterwards. ParseData then joins the bytes of Data-type records, and the remaining methods print
 * or format records.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace HexFile
{
    public static class HexParser
    {
        public static HexRecord[] ParseHexFile(string filename)
        {
            return ParseHexData(File.ReadAllLines(filename));
        }

        public static HexRecord[] ParseHexData(string[] data)
        {
            // Any blank or malformed line throws, so no partial array is returned.
            var records = new HexRecord[data.Length];
            for (int i = 0; i < data.Length; i++)
                records[i] = ParseHexRecord(data[i].Trim());

            return records;
        }

        public static HexRecord ParseHexRecord(string data)
        {
            if (!ValidHexRecord(data))
                throw new Exception(String.Format("Invalid HEX record detected: {0}", data));

            var record = new HexRecord();
            // Offsets after the colon: two digits of byte count, four of address, two of type,
            // then the data pairs and a two-digit checksum.
            int dataLength = byte.Parse(data.Substring(1, 2), NumberStyles.HexNumber);
            record.Address = uint.Parse(data.Substring(3, 4), NumberStyles.HexNumber);
            record.Type = (HexType)byte.Parse(
                data.Substring(7, 2), NumberStyles.HexNumber);

            record.Data = new byte[dataLength];
            for (int i = 0; i < dataLength; i++)
                record.Data[i] = byte.Parse(
                    data.Substring(9 + i * 2, 2), NumberStyles.HexNumber);

            record.Checksum = byte.Parse(
                data.Substring(9 + dataLength * 2, 2), NumberStyles.HexNumber);

            if (!ValidChecksum(data))
                throw new Exception("Invalid data checksum");
                
            return record;
        }

        /// <summary>
        /// Extract data from a series of DataRecord records
        /// </summary>
        public static byte[] ParseData(HexRecord[] records)
        {
            var data = new List<byte>();
            // Address fields are ignored, so payloads are simply concatenated in array order.
            foreach (var record in records)
            {
                switch (record.Type)
                {
                    case HexType.Data:
                        data.AddRange(record.Data);
                        break;
                    default:
                        break;
                }
            }

            return data.ToArray();
        }

        public static bool ValidHexRecord(string record)
        {
            // Needs a colon then at least five hex digit pairs, enough for count, address, type
            // and checksum with no data.
            var regex = new Regex("^:([A-Fa-f0-9][A-Fa-f0-9]){5,}$");
            return regex.Matches(record).Count == 1;
        }

        public static bool ValidChecksum(string record)
        {
            byte recordedChecksum = byte.Parse(
                record.Substring(record.Length - 2, 2), 
                NumberStyles.HexNumber);

            return recordedChecksum == CalculateChecksum(record);
        }

        public static byte CalculateChecksum(string record)
        {
            // Sums the bytes between the colon and the checksum and returns the two's complement
            // of the low byte; for :0300300002337A1E the sum is 226, giving 30 (0x1E). A sum that
            // is a multiple of 256 gives 256, which the cast turns into 0.
            record = record.Substring(1, record.Length - 3);
            int accumulator = 0;
            for (int i = 0; i < record.Length / 2; i++)
                accumulator += byte.Parse(
                    record.Substring(i * 2, 2), 
                    NumberStyles.HexNumber
                );

            accumulator = accumulator % 256;
            return (byte)(256 - accumulator);
        }

        public static void Dump(HexRecord[] records)
        {
            foreach (var record in records)
                Dump(record);
        }

        public static void Dump(HexRecord record)
        {
            Console.WriteLine(record.ToString());
        }

        public static string ToHexString(byte[] data)
        {
            var sb = new StringBuilder();
            // Uppercase two-digit bytes separated by spaces; Trim drops the last space.
            for (int i = 0; i < data.Length; i++)
                sb.Append(String.Format("{0} ", data[i].ToString("X2")));

            return sb.ToString().Trim();
        }
    }
}
