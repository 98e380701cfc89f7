/*
 * Makes a series of independent calls and prints each result. The calls are two CRCs of the check
 * string "123456789", a version comparison, three password validations and a generated password,
 * an encrypt/decrypt round trip, and a timed run of a system command chosen by platform.
 */
using System;
using System.Text;
using Minenex.Tools;
using Minenex.Tools.Algorithms;

namespace Examples
{
	/// <summary>
	/// The short example for Minenex.Tools: a few of its calls, each printing its result.
	/// </summary>
	public class ToolsExample
	{
		static void Main()
		{
			Byte[] pData = Encoding.ASCII.GetBytes("123456789");
			Console.WriteLine("CRC-16/CCITT of \"123456789\": 0x{0:X4}", CRC16.CCITT.Checksum(pData));
			Console.WriteLine("CRC-8/Dallas-Maxim of \"123456789\": 0x{0:X2}", CRC8.DallasMaxim.Checksum(pData));

			// Compared as text, "1.10" would sort before "1.9", so the printed result shows how
			// SoftwareVersion orders the numeric parts.
			SoftwareVersion pOld = SoftwareVersion.Parse("1.9.2"), pNew = SoftwareVersion.Parse("1.10.0 rc2");
			Console.WriteLine("{0} < {1}: {2}", pOld, pNew, pOld < pNew);

			foreach(String sPassword in new[] { "abcd", "Abc12345", "Abc12345!xyz" })
				Console.WriteLine("Password \"{0}\" is {1}", sPassword, Password.Validate(sPassword));
			Console.WriteLine("A generated strong password: {0}", Password.Generate(TPasswordStrength.Strong));

			// Decryption is given the same password and the same null third argument as
			// encryption.
			Byte[] pSecret = Encryption.EncryptString("my password", "Hello from Minenex.Tools", null);
			Console.WriteLine("Encrypted to {0} bytes, decrypted: \"{1}\"", pSecret.Length, Encryption.DecryptString("my password", pSecret, null));

			Int64 iStart = Timing.Start();
			// On Windows, hostname.exe runs with no arguments; elsewhere, uname -s prints the
			// kernel name.
			ForkExecResult pResult = ForkExec.Run(Platform.IsWindows ? "C:\\Windows\\System32\\hostname.exe" : "/bin/uname", Platform.IsWindows ? "" : "-s");
			Console.WriteLine("Ran {0} on {1}: exit code {2}, output \"{3}\", {4} ms", pResult.Application, Platform.GetOperatingSystemName(), pResult.ExitCode, pResult.StdOut, Timing.ElapsedMilliseconds(iStart));
		}
	}
}
