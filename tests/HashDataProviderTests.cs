/*
 * Checks that HashDataProvider maps each HashAlgorithmType to its digest, appends the salt to the
 * data before hashing, and generates salts of the expected shape.
 */
using System;
using System.Security.Cryptography;
using Xunit;

namespace RALNONO.Common.Cryptography.Tests
{
    public class HashDataProviderTests
    {
        [Theory]
        [InlineData(HashAlgorithmType.MD5, "MD5")]
        [InlineData(HashAlgorithmType.SHA1, "SHA1")]
        [InlineData(HashAlgorithmType.SHA256, "SHA256")]
        [InlineData(HashAlgorithmType.SHA384, "SHA384")]
        [InlineData(HashAlgorithmType.SHA512, "SHA512")]
        public void EachTypeDigestsTheDataFollowedByTheSalt(HashAlgorithmType type, string algorithm)
        {
            // The expected digest is that of {1,2,3} followed by the salt {4,5}, computed with the
            // named framework algorithm.
            byte[] expected = HashAlgorithm.Create(algorithm).ComputeHash(new byte[] { 1, 2, 3, 4, 5 });

            Assert.Equal(expected, HashDataProvider.GetHashDataProvider(type).ComputeHashWithSalt(new byte[] { 1, 2, 3 }, new byte[] { 4, 5 }));
        }

        [Fact]
        public void ComputeHashStringAgreesWithComputeHashStringWithSalt()
        {
            HashDataProvider provider = HashDataProvider.GetHashDataProvider(HashAlgorithmType.SHA256);
            string salt;

            string hash = provider.ComputeHashString("text", out salt);

            Assert.Equal(provider.ComputeHashStringWithSalt("text", salt), hash);
            // The default salt is 12 bytes before Base64 encoding, and even a 256-byte generated
            // salt holds no zero byte.
            Assert.Equal(12, Convert.FromBase64String(salt).Length);
            Assert.DoesNotContain((byte)0, HashDataProvider.GenerateSalt(256));
        }

        [Fact]
        public void GetHashDataProviderRejectsAnUndefinedType()
        {
            // A value outside the enum must be rejected rather than mapped to some default
            // algorithm.
            Assert.Throws<NotSupportedException>(() => HashDataProvider.GetHashDataProvider((HashAlgorithmType)99));
        }
    }
}
