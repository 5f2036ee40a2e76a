/*
 * Encrypts and authenticates short text tokens with keys taken from application settings. The
 * static constructor loads a 32-byte encryption key from WinAuthEncryptionKey and a 64-byte
 * signing key from WinAuthSigningKey, so a missing or malformed setting fails the first use of the
 * class. Protect writes a random IV, the AES-CBC ciphertext and an HMAC-SHA256 tag over both, then
 * Base64-encodes the result. Unprotect checks the tag before it decrypts anything, so a token only
 * opens with the same two keys that made it.
 */
using System;
using System.IO;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace WinAuth.Security
{
    /// <summary>
    /// Provides encryption and decryption for WinAuth tokens using keys from web.config
    /// </summary>
    public static class WinAuthTokenEncryption
    {
        private static readonly byte[] EncryptionKey;
        private static readonly byte[] SigningKey;

        static WinAuthTokenEncryption()
        {
            EncryptionKey = GetConfiguredKey("EncryptionKey", 32);
            SigningKey = GetConfiguredKey("SigningKey", 64);
        }

        /// <summary>
        /// The setting name is WinAuth plus keyName, so EncryptionKey is read from
        /// WinAuthEncryptionKey. Bad hex and a wrong length both end in the same
        /// ConfigurationErrorsException. A 32-byte key is 64 hex digits.
        /// </summary>
        private static byte[] GetConfiguredKey(string keyName, int expectedLength)
        {
            byte[] key = null;
            var configured = ConfigurationManager.AppSettings["WinAuth" + keyName];
            if (!string.IsNullOrWhiteSpace(configured))
            {
                try
                {
                    key = HexToBytes(configured);
                    if (key.Length == expectedLength)
                    {
                        return key;
                    }
                }
                catch
                {
                    // Fall through to the error below.
                }
            }

            throw new ConfigurationErrorsException("WinAuth" + keyName + " must be set to " + expectedLength + " bytes in hex");
        }

        /// <summary>
        /// Encrypts plaintext using AES-256 CBC with PKCS7 padding and HMAC-SHA256
        /// </summary>
        public static string Protect(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException(nameof(plainText));

            try
            {
                using (var aes = new AesManaged())
                {
                    aes.Key = EncryptionKey;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    // A new random IV on every call means the same JSON encrypts to different
                    // tokens. The IV is stored unencrypted at the front of the output because
                    // decryption needs it.
                    aes.GenerateIV();

                    var encryptor = aes.CreateEncryptor();
                    using (var ms = new MemoryStream())
                    {
                        // Write IV first
                        ms.Write(aes.IV, 0, aes.IV.Length);

                        // Write encrypted data
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                            cs.Write(plainBytes, 0, plainBytes.Length);
                            // FlushFinalBlock writes the last padded block. PKCS7 always adds
                            // padding, so 30 bytes of JSON become 32 bytes of ciphertext and 32
                            // bytes become 48.
                            cs.FlushFinalBlock();
                        }

                        // ToArray still works after the CryptoStream has closed the MemoryStream,
                        // and the array holds the IV followed by the ciphertext.
                        var encryptedData = ms.ToArray();

                        // Generate HMAC for authentication
                        using (var hmac = new HMACSHA256(SigningKey))
                        {
                            // The tag covers the IV as well as the ciphertext, so a change to
                            // either is detected. For 30 bytes of JSON the output is 16 + 32 + 32
                            // = 80 bytes, or 108 Base64 characters.
                            var hash = hmac.ComputeHash(encryptedData);

                            // Combine: IV + EncryptedData + HMAC
                            var result = new byte[encryptedData.Length + hash.Length];
                            Buffer.BlockCopy(encryptedData, 0, result, 0, encryptedData.Length);
                            Buffer.BlockCopy(hash, 0, result, encryptedData.Length, hash.Length);

                            return Convert.ToBase64String(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures inside the try are reported as CryptographicException, while the
                // empty-input check above stays an ArgumentNullException.
                throw new CryptographicException("Failed to protect data", ex);
            }
        }

        /// <summary>
        /// Decrypts ciphertext using AES-256 CBC with HMAC verification
        /// </summary>
        public static string Unprotect(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                throw new ArgumentNullException(nameof(cipherText));

            try
            {
                var combined = Convert.FromBase64String(cipherText);

                // Verify minimum length (16 bytes IV + 32 bytes HMAC + data)
                if (combined.Length < 48)
                    throw new CryptographicException("Invalid token format");

                // Extract components
                var encryptedLength = combined.Length - 32; // HMAC is 32 bytes
                // Everything except the last 32 bytes, that is the IV plus the ciphertext, is the
                // data the tag was computed over.
                var encryptedData = new byte[encryptedLength];
                var hash = new byte[32];

                Buffer.BlockCopy(combined, 0, encryptedData, 0, encryptedLength);
                Buffer.BlockCopy(combined, encryptedLength, hash, 0, 32);

                // Verify HMAC
                using (var hmac = new HMACSHA256(SigningKey))
                {
                    var computedHash = hmac.ComputeHash(encryptedData);
                    // The tag is checked before decryption, so altered tokens are rejected before
                    // they reach the AES decryptor.
                    if (!HashesEqual(computedHash, hash))
                        throw new CryptographicException("Invalid token signature");
                }

                // Decrypt
                using (var aes = new AesManaged())
                {
                    aes.Key = EncryptionKey;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    // Extract IV (first 16 bytes)
                    var iv = new byte[16];
                    Buffer.BlockCopy(encryptedData, 0, iv, 0, iv.Length);
                    aes.IV = iv;

                    var decryptor = aes.CreateDecryptor();
                    // The stream skips the 16-byte IV and exposes only the ciphertext. Padding is
                    // stripped while reading, and a padding error surfaces as
                    // CryptographicException.
                    using (var ms = new MemoryStream(encryptedData, iv.Length, encryptedData.Length - iv.Length))
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (var reader = new StreamReader(cs, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (CryptographicException)
            {
                // CryptographicExceptions raised above keep their own messages. Anything else,
                // such as the FormatException for bad Base64, is wrapped.
                throw;
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Failed to unprotect data", ex);
            }
        }

        /// <summary>
        /// Constant-time hash comparison to prevent timing attacks
        /// </summary>
        private static bool HashesEqual(byte[] hash1, byte[] hash2)
        {
            if (hash1.Length != hash2.Length)
                return false;

            // Every byte pair is XORed and the result ORed into result, with no early exit, so the
            // loop takes the same time wherever the first difference lies. result stays 0 only if
            // all bytes match.
            int result = 0;
            for (int i = 0; i < hash1.Length; i++)
            {
                result |= hash1[i] ^ hash2[i];
            }
            return result == 0;
        }

        /// <summary>
        /// Converts hex string to byte array
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            // Separators are removed first, so 0A-1B, 0A:1B and 0A 1B all give the bytes 0x0A,
            // 0x1B. An odd length throws here, and a non-hex pair throws FormatException from
            // Convert.ToByte.
            hex = hex.Replace(" ", "").Replace("-", "").Replace(":", "");
            if (hex.Length % 2 != 0)
                throw new ArgumentException("Hex string must have even length");

            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
