/*
 * Encrypts and decrypts strings, byte arrays and files with a password, using AES-128 in CBC mode.
 * The key and IV are derived from the password with Rfc2898DeriveBytes and a random salt.
 * EncryptData writes the caller's header bytes, then the 8-byte salt, then the ciphertext.
 * DecryptData checks that header, reads the salt back from the same position and decrypts the
 * rest. The string and file methods only convert to or from bytes around these two methods, and
 * each Try variant turns any exception into null or false. The nested AES class instead offers
 * single-shot ECB and CBC operations with a caller-supplied key and no header or salt.
 */
using Minenex.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace Minenex.Tools
{
    /// <summary>
    /// Carries a failure from the password-based methods and the AES helpers, keeping the
    /// underlying exception as InnerException where there is one.
    /// </summary>
    [Serializable]
    public class EncryptionException : Exception
    {
        public EncryptionException(String sMessage, Exception pInnerException) : base(sMessage, pInnerException)
        {
        }

        protected EncryptionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

    public static class Encryption
    {
        /// <summary>
        /// DecryptData reads back exactly this many salt bytes after the header, so changing it
        /// makes earlier output unreadable. Eight is also the smallest salt Rfc2898DeriveBytes
        /// accepts.
        /// </summary>
        private const Int32 NUM_SALT_BYTES = 8; // bytes

        #region helper functions /////////////////////////////////////////////////////////////

        #endregion

        #region encrypt string ///////////////////////////////////////////////////////////////

        /// <summary>
        /// Swallows every exception, including argument errors, and returns null, so callers cannot
        /// tell a bad password from bad input.
        /// </summary>
        public static Byte[] TryEncryptString(String sPassword, String sData, Byte[] pHeader)
        {
            try
            {
                return EncryptString(sPassword, sData, pHeader);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Byte[] EncryptString(String sPassword, String sData, Byte[] pHeader)
        {
            // There is no try here, so a null sData makes GetBytes throw ArgumentNullException
            // straight to the caller, not wrapped in EncryptionException.
            var bytes = new UTF8Encoding(false).GetBytes(sData);
            return EncryptData(sPassword, bytes, pHeader);
        }
        #endregion

        #region encrypt data /////////////////////////////////////////////////////////////////

        /// <summary>
        /// Returns null on any failure instead of throwing.
        /// </summary>
        public static Byte[] TryEncryptData(String sPassword, Byte[] pData, Byte[] pHeader)
        {
            try
            {
                return EncryptData(sPassword, pData, pHeader);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The output layout is header, 8 salt bytes, then ciphertext padded to a multiple of 16.
        /// For example, a 4-byte header and 20 data bytes give 4 + 8 + 32 = 44 bytes.
        /// </summary>
        public static Byte[] EncryptData(String sPassword, Byte[] pData, Byte[] pHeader)
        {
            // These checks run before the try block, so they escape as plain
            // ArgumentNullException. An empty password is rejected the same way as a null one.
            if (String.IsNullOrEmpty(sPassword)) throw new ArgumentNullException(nameof(sPassword));
            if (pData == null) throw new ArgumentNullException(nameof(pData));
            // A null header is treated as zero-length, so the output then starts directly with the
            // salt.
            if (pHeader == null) pHeader = new Byte[] { };

            try
            {
                // A fresh salt on each call makes the same password and data encrypt to different
                // bytes every time.
                var pSalt = Randomize.GetBytes(NUM_SALT_BYTES);
                // This uses the constructor's default iteration count and hash, and DecryptData
                // must build the deriver the same way to get the same key.
                var pRFC = new Rfc2898DeriveBytes(sPassword, pSalt);

                Aes pAES = Aes.Create();
                // A 16-byte key selects AES-128.
                pAES.Key = pRFC.GetBytes(16); // Aes128Managed
                // The second GetBytes continues the same derived stream, so the IV is derived
                // bytes 16 to 31. DecryptData must request key then IV in this order, or both will
                // differ.
                pAES.IV = pRFC.GetBytes(16);
                pAES.Mode = CipherMode.CBC;

                var pOutputStream = new MemoryStream();
                // Header and salt go into the stream before the crypto stream wraps it, so they
                // stay unencrypted and come first.
                pOutputStream.Write(pHeader, 0, pHeader.Length);
                pOutputStream.Write(pSalt, 0, pSalt.Length);

                var pCryptoStream = new CryptoStream(pOutputStream, pAES.CreateEncryptor(), CryptoStreamMode.Write);
                pCryptoStream.Write(pData, 0, pData.Length);
                // This writes the final padded block: 20 data bytes become 32 bytes of ciphertext,
                // and empty data still yields one 16-byte block.
                pCryptoStream.FlushFinalBlock();
                pCryptoStream.Close();

                pRFC.Reset();
                // MemoryStream.ToArray still works after the crypto stream has closed the memory
                // stream.
                return pOutputStream.ToArray();
            }
            catch (EncryptionException)
            {
                // Passes an EncryptionException through unchanged so it is not wrapped a second
                // time.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped with a generic message and kept as the inner
                // exception.
                throw new EncryptionException("Failed to encrypt data", ex);
            }
        }
        #endregion

        #region encrypt file /////////////////////////////////////////////////////////////////

        /// <summary>
        /// Returns false on any failure, including a missing source file.
        /// </summary>
        public static Boolean TryEncryptFile(string sSourceFile, string sDestinationFile, string sPassword, Byte[] pHeader)
        {
            try
            {
                EncryptFile(sSourceFile, sDestinationFile, sPassword, pHeader);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the whole source into memory and overwrites the destination with the encrypted
        /// bytes. Because the try block covers the EncryptData call, even its ArgumentNullException
        /// reaches the caller wrapped with the file name.
        /// </summary>
        public static void EncryptFile(string sSourceFile, string sDestinationFile, string sPassword, Byte[] pHeader)
        {
            try
            {
                // Fails early with the path as message, which the catch below wraps as an
                // EncryptionException.
                if (!File.Exists(sSourceFile)) throw new FileNotFoundException(sSourceFile);
                var pOriginalData = File.ReadAllBytes(sSourceFile);
                var pEncryptedData = EncryptData(sPassword, pOriginalData, pHeader);
                File.WriteAllBytes(sDestinationFile, pEncryptedData);
            }
            catch (EncryptionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new EncryptionException(String.Format("Failed to encrypt file: {0}", sSourceFile), ex);
            }
        }
        #endregion

        #region decrypt string ///////////////////////////////////////////////////////////////

        /// <summary>
        /// Returns null on any failure, such as a header mismatch or an undecryptable payload.
        /// </summary>
        public static String TryDecryptString(String sPassword, Byte[] pData, Byte[] pHeader)
        {
            try
            {
                return DecryptString(sPassword, pData, pHeader);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static String DecryptString(String sPassword, Byte[] pData, Byte[] pHeader)
        {
            var Bytes = DecryptData(sPassword, pData, pHeader);
            // The decoder does not throw on invalid byte sequences; it substitutes the replacement
            // character instead.
            return new UTF8Encoding(false).GetString(Bytes);
        }
        #endregion

        #region decrypt data /////////////////////////////////////////////////////////////////

        public static Byte[] TryDecryptData(String sPassword, Byte[] pData, Byte[] pHeader)
        {
            try
            {
                return DecryptData(sPassword, pData, pHeader);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Expects the exact layout that EncryptData produces and the same header that was given to
        /// it.
        /// </summary>
        public static Byte[] DecryptData(String sPassword, Byte[] pData, Byte[] pHeader)
        {
            if (String.IsNullOrEmpty(sPassword)) throw new ArgumentNullException(nameof(sPassword));
            if (pData == null) throw new ArgumentNullException(nameof(pData));
            if (pHeader == null) pHeader = new Byte[] { };

            try
            {
                var pFile = new Byte[pHeader.Length];
                // If pData is shorter than the header, Array.Copy throws, and the catch below
                // reports this as a decryption failure.
                Array.Copy(pData, pFile, pFile.Length);

                var bIsHeaderOK = true;
                // With an empty header the loop does not run and the check passes.
                for (var i = 0; i < pFile.Length; ++i)
                {
                    if (pFile[i] != pHeader[i])
                    {
                        bIsHeaderOK = false;
                        break;
                    }
                }

                if (!bIsHeaderOK)
                {
                    // Thrown inside the try block, but the catch for EncryptionException rethrows
                    // it as is, so callers see the "Wrong header" message.
                    throw new EncryptionException("Wrong header", null);
                }

                var pSalt = new Byte[NUM_SALT_BYTES];
                // The salt sits immediately after the header. Data shorter than header plus 8
                // bytes throws here and is wrapped.
                Array.Copy(pData, pHeader.Length, pSalt, 0, NUM_SALT_BYTES);

                // For a 4-byte header this is 12, so with 44 input bytes the remaining 32 are
                // decrypted.
                var pOutputDataIndex = pFile.Length + pSalt.Length;

                var pRFC = new Rfc2898DeriveBytes(sPassword, pSalt);

                Aes pAES = Aes.Create();
                // Key first and IV second, matching the order in EncryptData.
                pAES.Key = pRFC.GetBytes(16); // Aes128Managed
                pAES.IV = pRFC.GetBytes(16);

                MemoryStream pOutputStream = new MemoryStream();
                // In write mode the decryptor pushes plaintext into pOutputStream. Close finalizes
                // the last block and strips the padding, so a padding mismatch or a ciphertext
                // length that is not a multiple of 16 throws there and is wrapped.
                var pCryptoStream = new CryptoStream(pOutputStream, pAES.CreateDecryptor(), CryptoStreamMode.Write);
                pCryptoStream.Write(pData, pOutputDataIndex, pData.Length - pOutputDataIndex);
                pCryptoStream.Flush();
                pCryptoStream.Close();

                pRFC.Reset();
                return pOutputStream.ToArray();
            }
            catch (EncryptionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new EncryptionException("Failed to decrypt data", ex);
            }
        }
        #endregion

        #region decrypt file /////////////////////////////////////////////////////////////////

        /// <summary>
        /// Returns false instead of throwing.
        /// </summary>
        public static Boolean TryDecryptFile(String sSourceFile, String sDestinationFile, String sPassword, Byte[] pHeader)
        {
            try
            {
                DecryptFile(sSourceFile, sDestinationFile, sPassword, pHeader);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the whole file, decrypts it in memory and overwrites the destination. The
        /// destination is not touched if decryption fails.
        /// </summary>
        public static void DecryptFile(string sSourceFile, string sDestinationFile, string sPassword, Byte[] pHeader)
        {
            try
            {
                if (!File.Exists(sSourceFile)) throw new FileNotFoundException(sSourceFile);
                var pEncryptedData = File.ReadAllBytes(sSourceFile);
                var pDecryptedData = DecryptData(sPassword, pEncryptedData, pHeader);
                File.WriteAllBytes(sDestinationFile, pDecryptedData);
            }
            catch (EncryptionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new EncryptionException(String.Format("Failed to decrypt file: {0}", sSourceFile), ex);
            }
        }
        #endregion

        #region AES //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Raw AES operations with no header, salt or key derivation. The key length (16, 24 or 32
        /// bytes) picks the AES variant, and any other length throws and is wrapped. Output from
        /// these methods cannot be read by DecryptData, or the reverse.
        /// </summary>
        public static class AES
        {
            #region VERY SIMPLE AES //////////////////////////////////////////////////////////

            public static byte[] Encrypt(byte[] pData, byte[] pKey)
            {
                if (pData == null) throw new ArgumentNullException(nameof(pData));
                if (pKey == null) throw new ArgumentNullException(nameof(pKey));

                try
                {
                    using (var aes = Aes.Create())
                    {
                        // ECB encrypts each 16-byte block on its own with the same key, so equal
                        // plaintext blocks give equal ciphertext blocks.
                        aes.Mode = CipherMode.ECB;
                        aes.Key = pKey;

                        var crypt = aes.CreateEncryptor();
                        using (var mem = new MemoryStream())
                        {
                            using (CryptoStream stream = new CryptoStream(mem, crypt, CryptoStreamMode.Write))
                            {
                                stream.Write(pData, 0, pData.Length);
                                // This adds the algorithm's default PKCS7 padding, so 16 input
                                // bytes produce 32 output bytes.
                                stream.FlushFinalBlock();
                                return mem.ToArray();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new EncryptionException(@"Failed to AES ECB encrypt.", ex);
                }
            }

            /// <summary>
            /// CBC needs a 16-byte IV; the Decrypt overload must receive the same key and IV.
            /// </summary>
            public static byte[] Encrypt(byte[] pData, byte[] pKey, byte[] pIV)
            {
                if (pData == null) throw new ArgumentNullException(nameof(pData));
                if (pKey == null) throw new ArgumentNullException(nameof(pKey));
                if (pIV == null) throw new ArgumentNullException(nameof(pIV));

                try
                {
                    using (var aes = Aes.Create())
                    {
                        aes.Mode = CipherMode.CBC;
                        aes.Key = pKey;
                        // An IV whose length is not the 16-byte block size throws, and the catch
                        // wraps it.
                        aes.IV = pIV;

                        var crypt = aes.CreateEncryptor(aes.Key, aes.IV);
                        using (var mem = new MemoryStream())
                        {
                            using (CryptoStream stream = new CryptoStream(mem, crypt, CryptoStreamMode.Write))
                            {
                                stream.Write(pData, 0, pData.Length);
                                stream.FlushFinalBlock();
                                return mem.ToArray();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new EncryptionException(@"Failed to AES CBC encrypt.", ex);
                }
            }


            /// <summary>
            /// Reverses the ECB Encrypt overload; a wrong key or truncated data usually fails at
            /// padding removal while reading.
            /// </summary>
            public static byte[] Decrypt(byte[] pData, byte[] pKey)
            {
                if (pData == null) throw new ArgumentNullException(nameof(pData));
                if (pKey == null) throw new ArgumentNullException(nameof(pKey));

                try
                {
                    using (var aes = Aes.Create())
                    {
                        aes.Mode = CipherMode.ECB;
                        aes.Key = pKey;
                        aes.Padding = PaddingMode.PKCS7;
                        aes.IV = new byte[16];

                        var crypt = aes.CreateDecryptor();
                        using (var mem = new MemoryStream(pData))
                        {
                            using (CryptoStream stream = new CryptoStream(mem, crypt, CryptoStreamMode.Read))
                            {
                                // Reads in 16-byte chunks until Read returns 0, which marks the
                                // end of the decrypted stream after the padding has been removed.
                                var result = new List<byte>();
                                byte[] data = new byte[16];
                                Int32 read;
                                do
                                {
                                    read = stream.Read(data, 0, data.Length);
                                    if (read > 0) result.AddRange(data.Slice(0, read));
                                } while (read > 0);
                                return result.ToArray();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new EncryptionException(@"Failed to AES ECB decrypt.", ex);
                }
            }
            /// <summary>
            /// Reverses the CBC Encrypt overload and uses the same chunked read loop as the ECB
            /// version.
            /// </summary>
            public static byte[] Decrypt(byte[] pData, byte[] pKey, byte[] pIV)
            {
                if (pData == null) throw new ArgumentNullException(nameof(pData));
                if (pKey == null) throw new ArgumentNullException(nameof(pKey));
                if (pIV == null) throw new ArgumentNullException(nameof(pIV));

                try
                {
                    using (var aes = Aes.Create())
                    {
                        aes.Mode = CipherMode.CBC;
                        aes.Key = pKey;
                        aes.Padding = PaddingMode.PKCS7;
                        aes.IV = pIV;

                        var crypt = aes.CreateDecryptor(aes.Key, aes.IV);
                        using (var mem = new MemoryStream(pData))
                        {
                            using (CryptoStream stream = new CryptoStream(mem, crypt, CryptoStreamMode.Read))
                            {
                                var result = new List<byte>();
                                byte[] data = new byte[16];
                                Int32 read;
                                do
                                {
                                    read = stream.Read(data, 0, data.Length);
                                    if (read > 0) result.AddRange(data.Slice(0, read));
                                } while (read > 0);
                                return result.ToArray();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new EncryptionException(@"Failed to AES CBC decrypt.", ex);
                }
            }

            #endregion
        }
        #endregion
    }
}
