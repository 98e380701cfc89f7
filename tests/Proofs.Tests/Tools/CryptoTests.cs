/*
 * Tests password rating and generation, the encryption helpers for strings, byte arrays and files
 * with a header prefix, and AES in ECB and CBC modes. Round trips check that data comes back
 * unchanged. Wrong headers, wrong passwords, missing files and bad keys check how failures are
 * reported.
 */
using System;
using System.IO;
using System.Linq;
using Minenex.Tools;
using Xunit;

namespace Proofs.Tests.Tools
{
	public class CryptoTests
	{
		[Fact]
		public void Password_ValidateRatesStrength_AndGenerateMeetsIt()
		{
			// Too short or null is Invalid; 8 lowercase letters rate Weak, mixed case with digits
			// Medium, and 12 characters with a symbol Strong.
			Assert.Equal(TPasswordStrength.Invalid, Password.Validate(null));
			Assert.Equal(TPasswordStrength.Invalid, Password.Validate("abc"));
			Assert.Equal(TPasswordStrength.Weak, Password.Validate("abcdefgh"));
			Assert.Equal(TPasswordStrength.Medium, Password.Validate("Abc12345"));
			Assert.Equal(TPasswordStrength.Strong, Password.Validate("Abc12345!xyz"));
			// This overload returns a bool: "Ab1" passes with (3, 3) but not when the first number
			// is 4; "Abcd" has length 4 and still fails (4, 3).
			Assert.True(Password.Validate("Ab1", 3, 3));
			Assert.False(Password.Validate("Ab1", 4, 3));
			Assert.False(Password.Validate("Abcd", 4, 3));

			foreach(TPasswordStrength eStrength in new[] { TPasswordStrength.Weak, TPasswordStrength.Medium, TPasswordStrength.Strong })
			{
				String sPassword = Password.Generate(eStrength);
				// A generated password rates at least the strength it was made for.
				Assert.True(Password.Validate(sPassword) >= eStrength, sPassword);
			}
			Assert.Equal(12, Password.Generate(TPasswordStrength.Strong).Length);
			String sDigits = Password.Generate(40, TPasswordContent.Numbers);
			Assert.Equal(40, sDigits.Length);
			Assert.True(sDigits.All(Char.IsDigit), sDigits);
			// Generating an Invalid password is refused.
			Assert.Throws<ArgumentException>(() => Password.Generate(TPasswordStrength.Invalid));
		}

		[Fact]
		public void Encryption_DataStringAndFileRoundTrip_WithHeaderCheck()
		{
			Byte[] pHeader = { 0x4D, 0x4E, 0x58 };
			Byte[] pSecret = Encryption.EncryptString("pass word", "Hemmelig tekst ÆØÅ", pHeader);
			// The header bytes are written unchanged in front of the encrypted data.
			Assert.Equal(pHeader, pSecret.Take(3));
			Assert.Equal("Hemmelig tekst ÆØÅ", Encryption.DecryptString("pass word", pSecret, pHeader));
			// A fresh salt each time: the same text never encrypts to the same bytes
			Assert.NotEqual(pSecret, Encryption.EncryptString("pass word", "Hemmelig tekst ÆØÅ", pHeader));
			// A header that does not match gives null instead of throwing; a wrong password gives
			// no match with the original text.
			Assert.Null(Encryption.TryDecryptString("pass word", pSecret, new Byte[] { 0x4D, 0x4E, 0x59 }));
			Assert.NotEqual("Hemmelig tekst ÆØÅ", Encryption.TryDecryptString("wrong", pSecret, pHeader));
			// An empty password throws ArgumentNullException, while a null header is accepted, as
			// the round trip below shows.
			Assert.Throws<ArgumentNullException>(() => Encryption.EncryptData("", new Byte[1], null));

			Byte[] pData = Enumerable.Range(0, 1000).Select(i => (Byte)i).ToArray();
			Assert.Equal(pData, Encryption.DecryptData("pw", Encryption.EncryptData("pw", pData, null), null));

			String sDir = Directory.CreateTempSubdirectory("tools-enc").FullName;
			try
			{
				String sPlain = Path.Combine(sDir, "plain.bin"), sSecret = Path.Combine(sDir, "secret.bin"), sBack = Path.Combine(sDir, "back.bin");
				File.WriteAllBytes(sPlain, pData);
				Encryption.EncryptFile(sPlain, sSecret, "pw", pHeader);
				Encryption.DecryptFile(sSecret, sBack, "pw", pHeader);
				Assert.Equal(pData, File.ReadAllBytes(sBack));
				// A missing source file makes the Try variant return false instead of throwing.
				Assert.False(Encryption.TryEncryptFile(Path.Combine(sDir, "missing.bin"), sSecret, "pw", pHeader));
			}
			finally
			{
				Directory.Delete(sDir, true);
			}
		}

		[Fact]
		public void Aes_EcbAndCbc_GiveWholeBlocksAndDecryptBack()
		{
			// FIPS-197 appendix C.1: the first block of the ECB output is the known cipher text
			Byte[] pKey = Convert.FromHexString("000102030405060708090A0B0C0D0E0F");
			Byte[] pBlock = Convert.FromHexString("00112233445566778899AABBCCDDEEFF");
			Assert.Equal(Convert.FromHexString("69C4E0D86A7B0430D8CDB78070B4C55A"), Encryption.AES.Encrypt(pBlock, pKey).Take(16));

			Byte[] pIV = Enumerable.Range(100, 16).Select(i => (Byte)i).ToArray();
			foreach(Int32 iLength in new[] { 5, 16, 20 })
			{
				Byte[] pData = Enumerable.Range(1, iLength).Select(i => (Byte)i).ToArray();
				Byte[] pEcb = Encryption.AES.Encrypt(pData, pKey);
				Byte[] pCbc = Encryption.AES.Encrypt(pData, pKey, pIV);
				// Output is padded to whole 16-byte blocks, and a full block is added when the
				// length is a multiple of 16: 5 gives 16, 16 gives 32 and 20 gives 32.
				Assert.Equal((iLength / 16 + 1) * 16, pEcb.Length);
				Assert.Equal((iLength / 16 + 1) * 16, pCbc.Length);
				Assert.Equal(pData, Encryption.AES.Decrypt(pEcb, pKey));
				Assert.Equal(pData, Encryption.AES.Decrypt(pCbc, pKey, pIV));
			}
			// A 3-byte key is not a valid AES key length, and is reported as an
			// EncryptionException.
			Assert.Throws<EncryptionException>(() => Encryption.AES.Encrypt(new Byte[4], new Byte[3]));
		}
	}
}
