using System;
using HexFile;
using Talvorix;
using UsbHid;

namespace Examples
{
	/// <summary>
	/// The short example for Talvorix: an Intel HEX image parsed, and a (simulated) Gari device described.
	/// </summary>
	public class TalvorixExample
	{
		static void Main()
		{
			String[] pLines =
			{
				":10010000214601360121470136007EFE09D2190140",
				":100110002146017E17C20001FF5F16002148011928",
				":00000001FF",
			};
			HexRecord[] pRecords = HexParser.ParseHexData(pLines);
			HexParser.Dump(pRecords);
			Byte[] pImage = HexParser.ParseData(pRecords);
			Console.WriteLine("Image of {0} bytes: {1}", pImage.Length, HexParser.ToHexString(pImage));

			var pDevice = new UsbHidSimulator(0x249E, 0x105, 0x104, 0x010203, "Gari");
			Console.WriteLine("{0}, {1} {2}", PriviLia.ToHumanReadable(pDevice), PriviLia.DeviceToString(pDevice), PriviLia.FieldVersionToString(pDevice));
		}
	}
}
