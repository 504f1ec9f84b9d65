/*
 * Checks HelperScaner's card-keyed string encryption on a fixed base64 image string. Encrypting
 * and decrypting with the same card returns the original text, while decrypting with another card
 * throws a CryptographicException.
 */
using System.Security.Cryptography;
using LormeDor.Biometric.External.FaceHelper;
using Xunit;

namespace GetID.Tests.Hikvision
{
    public class HelperScanerTests
    {
        private const string FaceBase64 = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/";

        [Fact]
        public void FaceImageEncryptedWithCardDecryptsWithSameCard()
        {
            var encrypted = HelperScaner.EncryptString(FaceBase64, "1001");

            Assert.NotEqual(FaceBase64, encrypted);
            Assert.Equal(FaceBase64, HelperScaner.DecryptString(encrypted, "1001"));
        }

        [Fact]
        public void FaceImageDoesNotDecryptWithAnotherCard()
        {
            var encrypted = HelperScaner.EncryptString(FaceBase64, "1001");

            // ThrowsAny accepts any CryptographicException subtype, so the exact error a wrong
            // card raises does not matter.
            Assert.ThrowsAny<CryptographicException>(() => HelperScaner.DecryptString(encrypted, "1002"));
        }
    }
}
