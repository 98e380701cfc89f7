/*
 * Generates a 2048-bit RSA key pair and returns it in three text forms: a private key PEM,
 * password-encrypted when a password is given, a public key PEM, and a one-line OpenSSH public
 * key. Generate builds the OpenSSH form by reading the public PEM back and packing its fields with
 * the big-endian length helper ToBytes.
 */
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Minenex.Tools;

namespace Minenex.Miscellaneous
{	public static class SSHEncryption
	{	public static class RSA
		{	public static KeyPair Generate(string sAlgorithm, string sPassword, string sUserComment)
			{	try
				{	KeyPair pairs = new KeyPair();
					// Creates a 2048-bit RSA key with public exponent 65537 and prime certainty 80.
					IAsymmetricCipherKeyPairGenerator pairGenerator = new RsaKeyPairGenerator();
					KeyGenerationParameters keyGenerationParameters = new RsaKeyGenerationParameters(
						BigInteger.ValueOf(65537), new SecureRandom(), 2048, 80);
					pairGenerator.Init(keyGenerationParameters);
					AsymmetricCipherKeyPair keyPair = pairGenerator.GenerateKeyPair();
					// A null or empty password writes the private key as plain PEM; otherwise
					// PemWriter encrypts it with sAlgorithm, the password and fresh randomness.
					if (string.IsNullOrEmpty(sPassword))
					{	using (TextWriter writer = new StringWriter())
						{	PemWriter pemWriter = new PemWriter(writer);
							pemWriter.WriteObject(keyPair.Private);
							pemWriter.Writer.Flush();
							pairs.PrivatePEM = writer.ToString();
						}
					}
					else
					{	using (TextWriter writer = new StringWriter())
						{	PemWriter pemWriter = new PemWriter(writer);
							pemWriter.WriteObject(keyPair.Private, sAlgorithm, sPassword.ToCharArray(),
								new SecureRandom());
							pemWriter.Writer.Flush();
							pairs.PrivatePEM = writer.ToString();
						}
					}
					using (TextWriter writer = new StringWriter())
					{	PemWriter pemWriter = new PemWriter(writer);
						pemWriter.WriteObject(keyPair.Public);
						pemWriter.Writer.Flush();
						pairs.PublicPEM = writer.ToString();
					}
					// The public PEM is parsed again to obtain the modulus and exponent as
					// RsaKeyParameters.
					using (StringReader keyReader = new StringReader(pairs.PublicPEM))
					{	PemReader pemReader = new PemReader(keyReader);
						RsaKeyParameters keyParameters = (RsaKeyParameters) pemReader.ReadObject();
						byte[] identifierBytes = Encoding.Default.GetBytes("ssh-rsa");
						// ToByteArray gives big-endian two's complement, so the 2048-bit modulus
						// gains a leading zero byte and takes 257 bytes, while exponent 65537
						// becomes 01 00 01.
						byte[] modulusBytes = keyParameters.Modulus.ToByteArray();
						byte[] exponentBytes = keyParameters.Exponent.ToByteArray();
						string sEncoded;
						using (MemoryStream binaryStream = new MemoryStream())
						{	binaryStream.Write(ToBytes(identifierBytes.Length), 0, 4);
							binaryStream.Write(identifierBytes, 0, identifierBytes.Length);
							binaryStream.Write(ToBytes(exponentBytes.Length), 0, 4);
							binaryStream.Write(exponentBytes, 0, exponentBytes.Length);
							binaryStream.Write(ToBytes(modulusBytes.Length), 0, 4);
							binaryStream.Write(modulusBytes, 0, modulusBytes.Length);
							binaryStream.Flush();
							sEncoded = Convert.ToBase64String(binaryStream.ToArray());
						}
						// An empty sUserComment leaves a trailing space after the key data.
						pairs.PublicSSH = string.Format("ssh-rsa {0} {1}", sEncoded, sUserComment);
					}
					return pairs;
				}
				catch (CryptoException)
				{	throw;
				}
			}
			/// <summary>
			/// BitConverter follows machine byte order, so the bytes are reversed on little-endian
			/// hosts; 7 always yields 00 00 00 07.
			/// </summary>
			private static byte[] ToBytes(int i)
			{	byte[] bytes = BitConverter.GetBytes(i);
				if (BitConverter.IsLittleEndian)
				{	Array.Reverse(bytes);
				}
				return bytes;
			}
			/// <summary>
			/// Rejects a public key, then returns the DER encoding of an EncryptedPrivateKeyInfo
			/// built with the named PBE scheme, a fixed salt and an iteration count of 1. Each
			/// non-ASCII password character becomes one '?' per UTF-8 byte, because ASCII decoding
			/// replaces bytes above 0x7F.
			/// </summary>
			private static byte[] EncryptPrivateKey(AsymmetricKeyParameter pKey, string sPassword)
			{	if (!pKey.IsPrivate)
					throw new ArgumentException("Argument is not a private key.", "pKey");
				DebugLog.Debug(FMT, "Encrypting private key...");
				EncryptedPrivateKeyInfo encryptInfo = EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(
					"PBEwithSHA-1and3-keyDESEDE-CBC", Encoding.ASCII.GetChars(Encoding.UTF8.GetBytes(sPassword)),
					Encoding.ASCII.GetBytes("salt"), 1, pKey);
				return encryptInfo.ToAsn1Object().GetEncoded();
			}
			/// <summary>
			/// Prefixes log messages with the class name.
			/// </summary>
			private static string FMT(string sMessage)
			{	return string.Format("SSHEncryption: {0}", sMessage);
			}
			/// <summary>
			/// Holds the three text forms that Generate fills in.
			/// </summary>
			public class KeyPair
			{	public string PublicPEM { get; set; }
				public string PrivatePEM { get; set; }
				public string PublicSSH { get; set; }
				public KeyPair()
				{	}
			}
		}
	}
}
