/*
 * Round-trips data through the DataEncryptor and DataDecryptor pairs for DPAPI, AES and RSA,
 * checking that each decrypt restores the exact input.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace RALNONO.Common.Cryptography.Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// A fixed 32-byte key made of the bytes 0 to 31, which gives AES a 256-bit key.
        /// </summary>
        private static readonly byte[] AesKey = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();

        [Fact]
        public void DpapiRoundTripsWithEntropy()
        {
            string encrypted = DataEncryptor.Encrypt("secret", "entropy", DataProtectionScope.CurrentUser);
            byte[] binary = DataEncryptor.EncryptStringToBinary("secret", "entropy", DataProtectionScope.CurrentUser);

            Assert.Equal("secret", DataDecryptor.Decrypt(encrypted, "entropy", DataProtectionScope.CurrentUser));
            // The binary decrypt takes the entropy as bytes; the UTF-16 bytes of "entropy" must
            // match what the string overload used when protecting.
            Assert.Equal("secret", DataDecryptor.DecryptBinaryToString(binary, Encoding.Unicode.GetBytes("entropy"), DataProtectionScope.CurrentUser));
        }

        [Fact]
        public void DpapiUnprotectsDataProtectedWithoutEntropyWhenAnEntropyIsGiven()
        {
            string encrypted = DataEncryptor.Encrypt("secret", DataProtectionScope.CurrentUser);

            Assert.Equal("secret", DataDecryptor.Decrypt(encrypted, "entropy", DataProtectionScope.CurrentUser));
        }

        [Fact]
        public void AesRoundTripsBytesAndTextWithTheIvWrittenFirst()
        {
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();

            byte[] encrypted = DataEncryptor.AesEncrypt(data, AesKey);
            string encryptedText = DataEncryptor.AesEncrypt("some text", AesKey);

            // The 16-byte IV comes first, then the ciphertext: 100 bytes of data pad up to the
            // next 16-byte boundary, which is 112.
            Assert.Equal(16 + 112, encrypted.Length);
            Assert.Equal(data, DataDecryptor.AesDecrypt(encrypted, AesKey));
            Assert.Equal("some text", Encoding.UTF8.GetString(DataDecryptor.AesDecryptToBinary(encryptedText, AesKey)));
        }

        /// <summary>
        /// The lengths sit around 117 bytes, the payload limit of one PKCS#1 v1.5 block for a
        /// 1024-bit key (128 − 11): 356 ends in a partial fourth block, while 234 fills two blocks
        /// exactly.
        /// </summary>
        [Theory]
        [InlineData(3 * 117 + 5)]
        [InlineData(2 * 117)]
        public void RsaRoundTripsDataOfSeveralBlocks(int length)
        {
            byte[] data = Enumerable.Range(0, length).Select(i => (byte)(i + 1)).ToArray();

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                string publicKey = rsa.ToXmlString(false);
                string privateKey = rsa.ToXmlString(true);

                Assert.Equal(data, DataDecryptor.RsaDecrypt(DataEncryptor.RsaEncrypt(data, publicKey), privateKey));
                // Each pairing of encrypting and decrypting key, with the flags as given, must
                // restore the original data.
                Assert.Equal(data, DataDecryptor.RsaDecrypt(DataEncryptor.RsaEncrypt(data, privateKey, true), publicKey, false));
                Assert.Equal(data, DataDecryptor.RsaDecrypt(DataEncryptor.RsaEncrypt(data, publicKey, false), privateKey, true));
            }
        }
    }
}
