/*
 * Encrypts and decrypts text with keys derived from a card number. Both directions call
 * DeriveKeys, which runs PBKDF2 through Rfc2898DeriveBytes (HMAC-SHA1 by default for this
 * constructor) with a fixed salt and 10000 iterations. It takes the first 32 bytes as the AES key
 * and the next 32 as the HMAC-SHA256 key, so one card always yields the same pair. DecryptString
 * checks the MAC before decrypting, so a wrong card or changed data fails with
 * CryptographicException.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LormeDor.Biometric.External.FaceHelper
{
    /// <summary>
    /// Шифрование изображений лиц ключом из карты сотрудника (AES-256-CBC + HMAC-SHA256)
    /// </summary>
    public static class HelperScaner
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("LormeDor.Biometric.FaceHelper");
        private const int Iterations = 10000;
        private const int IvSize = 16;
        private const int MacSize = 32;

        /// <summary>
        /// Шифрует строку ключом, полученным из номера карты
        /// </summary>
        /// <returns>base64: IV, шифротекст, HMAC</returns>
        public static string EncryptString(string text, string card)
        {
            DeriveKeys(card, out var aesKey, out var macKey);
            using (var aes = Aes.Create())
            {
                aes.Key = aesKey;
                // A fresh random IV on each call means encrypting the same text twice gives
                // different output.
                aes.GenerateIV();
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(text);
                    // Aes defaults to CBC with PKCS7 padding, so the ciphertext is the text length
                    // rounded up to the next 16 bytes, with a whole extra block when it is already
                    // a multiple. For example, 20 bytes become 32, and with the 16-byte IV and
                    // 32-byte MAC that is 80 bytes, or 108 base64 characters.
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }

                var data = aes.IV.Concat(cipher).ToArray();
                using (var hmac = new HMACSHA256(macKey))
                    return Convert.ToBase64String(data.Concat(hmac.ComputeHash(data)).ToArray());
            }
        }

        /// <summary>
        /// Расшифровывает строку, зашифрованную EncryptString с той же картой
        /// </summary>
        /// <exception cref="CryptographicException">Данные повреждены или карта не та</exception>
        public static string DecryptString(string text, string card)
        {
            var all = Convert.FromBase64String(text);
            // Rejects input too short to hold the 16-byte IV and 32-byte MAC. FromBase64String
            // above has already thrown FormatException for text that is not base64.
            if (all.Length < IvSize + MacSize)
                throw new CryptographicException("Encrypted data is too short");

            DeriveKeys(card, out var aesKey, out var macKey);
            // The MAC covers the IV plus the ciphertext, as EncryptString hashed them, so the last
            // 32 bytes are split off and the rest is hashed again.
            var data = all.Take(all.Length - MacSize).ToArray();
            var mac = all.Skip(all.Length - MacSize).ToArray();
            using (var hmac = new HMACSHA256(macKey))
            {
                var expected = hmac.ComputeHash(data);
                var diff = 0;
                // All 32 bytes are compared by OR-ing their differences instead of stopping at the
                // first mismatch, so the time taken does not depend on where they differ.
                for (var i = 0; i < MacSize; i++)
                    diff |= expected[i] ^ mac[i];
                if (diff != 0)
                    throw new CryptographicException("Wrong key or damaged data");
            }

            using (var aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.IV = data.Take(IvSize).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, IvSize, data.Length - IvSize));
            }
        }

        private static void DeriveKeys(string card, out byte[] aesKey, out byte[] macKey)
        {
            // A null card gives the same keys as an empty one. Each call repeats the 10000
            // iterations, so every encrypt and decrypt pays that cost.
            using (var derive = new Rfc2898DeriveBytes(card ?? string.Empty, Salt, Iterations))
            {
                aesKey = derive.GetBytes(32);
                macKey = derive.GetBytes(32);
            }
        }
    }
}
