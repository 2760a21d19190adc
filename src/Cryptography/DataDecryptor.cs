/*
 * Provides the decryption half of the library for data made by DataEncryptor: Windows DPAPI
 * unprotection, AES with the IV stored ahead of the ciphertext, and RSA in two forms. Most public
 * methods are thin wrappers that Base64-decode the input, call one core byte[] method, and turn
 * the result into UTF-16 text or Base64. The first RSA form hands each fixed-size ciphertext block
 * to RSACryptoServiceProvider. The second RSA form does its own modular exponentiation with
 * BigInteger and strips the padding itself. That lets it use either the private exponent or the
 * public one, and it decrypts blocks in parallel.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Numerics;

namespace RALNONO.Common.Cryptography
{
    /// <summary>
    /// データ復号を行うクラスです。
    /// </summary>
    public static class DataDecryptor
    {
        /// <summary>
        /// Data Protection API (DAPI) を利用して、データを復号します。
        /// </summary>
        /// <param name="encryptedText">暗号データ</param>
        /// <param name="scope">データ保護範囲</param>
        /// <returns>復号したデータ</returns>
        public static string Decrypt(string encryptedText, DataProtectionScope scope)
        {
            // The input must be Base64; an invalid string makes Convert.FromBase64String throw
            // before any decryption is tried.
            byte[] encBinaryData =
                Convert.FromBase64String(encryptedText);

            // Encoding.Unicode is UTF-16 little-endian, matching DataEncryptor.Encrypt, which
            // encodes the plaintext the same way before protecting it.
            return Encoding.Unicode.GetString(
                Decrypt(encBinaryData, null /* No Entropy */, scope));
        }

        /// <summary>
        /// Data Protection API (DAPI) を利用して、データを復号します。
        /// </summary>
        /// <param name="encryptedText">暗号データ</param>
        /// <param name="entropy">追加情報を含む暗号化/復号化キー</param>
        /// <param name="scope">データ保護範囲</param>
        /// <returns>復号したデータ</returns>
        public static string Decrypt(string encryptedText, string entropy, DataProtectionScope scope)
        {
            byte[] encBinaryData = 
                Convert.FromBase64String(encryptedText);

            // A null or empty entropy string both become null, so "" and null select the same key;
            // otherwise the entropy is taken as its UTF-16 bytes, as on the encrypting side.
            byte[] entBinaryData = 
                string.IsNullOrEmpty(entropy) ? 
                    null : Encoding.Unicode.GetBytes(entropy);

            return Encoding.Unicode.GetString(
                Decrypt(encBinaryData, entBinaryData, scope));
        }

        /// <summary>
        /// Data Protection API (DAPI) を利用して、データを復号します。
        /// </summary>
        /// <param name="encryptedData">暗号データ</param>
        /// <param name="optionalEntropy">追加情報を含む暗号化/復号化キー</param>
        /// <param name="scope">データ保護範囲</param>
        /// <returns>復号したデータ</returns>
        public static string DecryptBinaryToString(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            // Takes raw protected bytes, with no Base64 step, and decodes the plaintext as UTF-16.
            return Encoding.Unicode.GetString(
                Decrypt(encryptedData, optionalEntropy, scope));
        }

        /// <summary>
        /// Data Protection API (DAPI) を利用して、データを復号します。
        /// </summary>
        /// <param name="encryptedText">暗号データ</param>
        /// <param name="entropy">追加情報を含む暗号化/復号化キー</param>
        /// <param name="scope">データ保護範囲</param>
        /// <returns>復号したデータ</returns>
        public static byte[] DecryptStringToBinary(string encryptedText, string entropy, DataProtectionScope scope)
        {
            byte[] encBinaryData =
                Convert.FromBase64String(encryptedText);

            byte[] entBinaryData =
                string.IsNullOrEmpty(entropy) ?
                    null : Encoding.Unicode.GetBytes(entropy);

            // Returns the raw plaintext bytes, so the caller chooses how to decode them.
            return Decrypt(encBinaryData, entBinaryData, scope);
        }

        /// <summary>
        /// Data Protection API (DAPI) を利用して、データを復号します。
        /// </summary>
        /// <param name="encryptedData">暗号データ</param>
        /// <param name="optionalEntropy">追加情報を含む暗号化/復号化キー</param>
        /// <param name="scope">データ保護範囲</param>
        /// <returns>復号したデータ</returns>
        public static byte[] Decrypt(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            // 互換性維持のため、optionalEntropy が指定されたキーで復号できない場合は 
            // optionalEntropy 指定なしのキーで復号を試みる
            try
            {
                // The entropy must match the bytes given when the data was protected, and the
                // scope must allow the current user or machine to unprotect it.
                return ProtectedData.Unprotect(encryptedData, optionalEntropy, scope);
            }
            catch
            {
                // Any failure of the first attempt, not only a key mismatch, leads to a retry
                // without entropy. If this second call also throws, its exception reaches the
                // caller and the first one is lost.
                return ProtectedData.Unprotect(encryptedData, null, scope);
            }
        }

        /// <summary>
        /// AES アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="encryptedText">暗号データ</param>
        /// <param name="key">復号時に使用したキー</param>
        /// <returns>復号データ</returns>
        public static string AesDecrypt(string encryptedText, byte[] key)
        {
            // Expects the Base64 form of AesEncrypt output: the IV followed by the ciphertext.
            byte[] src = Convert.FromBase64String(encryptedText);
            byte[] dest = AesDecrypt(src, key);

            // Returns the plaintext as Base64, not as decoded text, so a caller wanting the string
            // that AesEncrypt(string, key) took must still decode these bytes as UTF-8, the
            // StreamWriter default used there.
            return Convert.ToBase64String(dest);
        }

        /// <summary>
        /// AES アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="encryptedText">暗号データ</param>
        /// <param name="key">復号時に使用したキー</param>
        /// <returns>復号データ</returns>
        public static byte[] AesDecryptToBinary(string encryptedText, byte[] key)
        {
            byte[] src = Convert.FromBase64String(encryptedText);
            return AesDecrypt(src, key);
        }

        /// <summary>
        /// AES アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="encryptedData">暗号データ</param>
        /// <param name="key">復号時に使用したキー</param>
        /// <returns>復号データ</returns>
        public static string AesDecryptToString(byte[] encryptedData, byte[] key)
        {
            byte[] dest = AesDecrypt(encryptedData, key);
            // Like the string overload, this yields Base64 of the plaintext bytes rather than
            // readable text.
            return Convert.ToBase64String(dest);
        }

        /// <summary>
        /// AES アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="encryptedData">暗号データ</param>
        /// <param name="key">復号時に使用したキー</param>
        /// <returns>復号データ</returns>
        public static byte[] AesDecrypt(byte[] encryptedData, byte[] key)
        {
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                // The key must be a length AES accepts (16, 24 or 32 bytes); any other length
                // throws CryptographicException when assigned.
                aes.Key = key;
                // For AES, IV.Length is the 16-byte block size; reading aes.IV only supplies that
                // length, and its random contents are replaced on the next lines.
                int IVLen = aes.IV.Length;
                byte[] IV = new byte[IVLen];
                // The first 16 bytes of the input are taken as the IV, the layout AesEncrypt
                // writes. Input shorter than 16 bytes makes BlockCopy throw.
                Buffer.BlockCopy(encryptedData, 0, IV, 0, IVLen);

                aes.IV = IV;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (ICryptoTransform transform = aes.CreateDecryptor())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                        {
                            // IV 以外の実データを取り出す
                            int writeLen = encryptedData.Length - IVLen;
                            // Only the bytes after the IV are ciphertext. With 48 input bytes, 16
                            // are IV and 32 go through the decryptor.
                            cs.Write(encryptedData, IVLen, writeLen);
                            // Flushing the final block is what removes the PKCS7 padding (the
                            // provider default) and writes the last plaintext block into ms. A
                            // wrong key or corrupt data usually fails here with a padding error.
                            cs.FlushFinalBlock();

                            // ms is read inside the CryptoStream's using block because disposing
                            // the CryptoStream also closes ms.
                            return ms.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="encryptedText">暗号データ</param>
        /// <param name="privateKey">プライベートキー</param>
        /// <returns>復号データ</returns>
        public static string RsaDecrypt(string encryptedText, string privateKey)
        {
            // The result is decoded as UTF-16, pairing with RsaEncrypt(string, publicKey), which
            // encodes text with Encoding.Unicode.
            byte[] src = Convert.FromBase64String(encryptedText);
            byte[] dest = RsaDecrypt(src, privateKey);

            return Encoding.Unicode.GetString(dest);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="encryptedText">暗号データ</param>
        /// <param name="privateKey">プライベートキー</param>
        /// <returns>復号データ</returns>
        public static byte[] RsaDecryptToBinary(string encryptedText, string privateKey)
        {
            byte[] src = Convert.FromBase64String(encryptedText);
            return RsaDecrypt(src, privateKey);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="encryptedData">暗号データ</param>
        /// <param name="privateKey">プライベートキー</param>
        /// <returns>復号データ</returns>
        public static string RsaDecryptToString(byte[] encryptedData, string privateKey)
        {
            byte[] dest = RsaDecrypt(encryptedData, privateKey);
            return Encoding.Unicode.GetString(dest);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="encryptedData">暗号データ</param>
        /// <param name="privateKey">プライベートキー</param>
        /// <returns>復号データ</returns>
        public static byte[] RsaDecrypt(byte[] encryptedData, string privateKey)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // The XML must hold the private key parameters, or Decrypt below fails.
                rsa.FromXmlString(privateKey);

                // Each RSA ciphertext block is as long as the modulus: a 1024-bit key gives
                // 128-byte blocks and a 2048-bit key gives 256.
                int decryptSize = rsa.KeySize / 8;

                byte[] ret = null;

                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buffer = new byte[decryptSize];

                    int i = 0;

                    int limitLength = encryptedData.Length;
                    // The input length must be a whole multiple of decryptSize. A partial last
                    // block makes BlockCopy read past the end of encryptedData and throw.
                    while (i < limitLength)
                    {
                        Buffer.BlockCopy(encryptedData, i, buffer, 0, decryptSize);

                        // Passing false selects PKCS#1 v1.5 padding, the same mode RsaEncrypt
                        // uses, so each block yields the plaintext chunk it was built from.
                        ret = rsa.Decrypt(buffer, false);

                        // Chunks are appended in order, which rebuilds the original byte sequence;
                        // ret is a new array on each call.
                        ms.Write(ret, 0, ret.Length);

                        i += decryptSize;
                    }

                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="text">暗号データ</param>
        /// <param name="decryptKey">復号キー</param>
        /// <param name="usePrivateKey">プライベートキーで復号する場合は true、パブリックキーを使用する場合は false</param>
        /// <returns>復号データ</returns>
        /// <remarks>usePrivateKey が true の場合はプライベートキー、false の場合はパブリックキーを指定します</remarks>
        public static string RsaDecrypt(string text, string decryptKey, bool usePrivateKey = true)
        {
            // The default usePrivateKey = true decrypts with the private exponent, pairing with
            // DataEncryptor.RsaEncrypt's default of encrypting with the public exponent.
            byte[] src = Convert.FromBase64String(text);
            byte[] dest = RsaDecrypt(src, decryptKey, usePrivateKey);

            return Encoding.Unicode.GetString(dest);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="text">暗号データ</param>
        /// <param name="decryptKey">復号キー</param>
        /// <param name="usePrivateKey">プライベートキーで復号する場合は true、パブリックキーを使用する場合は false</param>
        /// <returns>復号データ</returns>
        /// <remarks>usePrivateKey が true の場合はプライベートキー、false の場合はパブリックキーを指定します</remarks>
        public static byte[] RsaDecryptToBinary(string text, string decryptKey, bool usePrivateKey = true)
        {
            byte[] src = Convert.FromBase64String(text);
            return RsaDecrypt(src, decryptKey, usePrivateKey);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="data">暗号データ</param>
        /// <param name="decryptKey">復号キー</param>
        /// <param name="usePrivateKey">プライベートキーで復号する場合は true、パブリックキーを使用する場合は false</param>
        /// <returns>復号データ</returns>
        /// <remarks>usePrivateKey が true の場合はプライベートキー、false の場合はパブリックキーを指定します</remarks>
        public static string RsaDecryptToString(byte[] data, string decryptKey, bool usePrivateKey = true)
        {
            byte[] dest = RsaDecrypt(data, decryptKey, usePrivateKey);
            // Decodes the joined plaintext blocks as UTF-16, matching the encoding the text-taking
            // encrypt overloads use.
            return Encoding.Unicode.GetString(dest);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ復号を行います。
        /// </summary>
        /// <param name="data">暗号データ</param>
        /// <param name="decryptKey">復号キー</param>
        /// <param name="usePrivateKey">プライベートキーで復号する場合は true、パブリックキーを使用する場合は false</param>
        /// <returns>復号データ</returns>
        /// <remarks>usePrivateKey が true の場合はプライベートキー、false の場合はパブリックキーを指定します</remarks>
        public static byte[] RsaDecrypt(byte[] data, string decryptKey, bool usePrivateKey = true)
        {
            int encryptSize = 0;
            int decryptSize = 0;
            // Eleven bytes per block are taken by the 00 02 header, at least eight nonzero padding
            // bytes and the 00 separator, so each full block carries key bytes minus 11 of data.
            const int paddingSize = 11;

            BigInteger exponent = new BigInteger();
            BigInteger modulus = new BigInteger();

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(decryptKey);

                // ExportParameters(true) needs the private key in the XML and throws otherwise;
                // with false, only the modulus and public exponent are exported.
                RSAParameters rsaParam = rsa.ExportParameters(usePrivateKey);

                decryptSize = rsa.KeySize / 8;
                // With a 1024-bit key, decryptSize is 128 and encryptSize is 117, the data carried
                // by each full block.
                encryptSize = decryptSize - paddingSize;

                // Choosing the public Exponent lets this method open blocks that were built with
                // the private exponent, D.
                exponent = ConvertToBigInteger(usePrivateKey ? rsaParam.D : rsaParam.Exponent);
                modulus = ConvertToBigInteger(rsaParam.Modulus);
            }

            // blockCount is the index of the last block. For 384 input bytes and 128-byte blocks
            // it is 2: blocks 0 and 1 are full, and block 2 is the last. Input shorter than one
            // block gives -1, and the BlockCopy below throws.
            int blockCount = data.Length / decryptSize - 1;

            byte[] src = new byte[decryptSize];

            // The last block is decrypted first because it alone may hold fewer than encryptSize
            // bytes, and its length fixes the size of the output.
            Buffer.BlockCopy(data, blockCount * decryptSize, src, 0, decryptSize);

            src = DecryptProcess(src, exponent, modulus);

            // A single-block input needs no assembly, so its unpadded plaintext is returned
            // directly.
            if (blockCount == 0)
            {
                return src;
            }

            // Continuing the 1024-bit example with a last block of 30 bytes: dest is 2 * 117 + 30
            // = 264 bytes, and the last block's bytes go at offset 234.
            byte[] dest = new byte[blockCount * encryptSize + src.Length];

            Buffer.BlockCopy(src, 0, dest, blockCount * encryptSize, src.Length);

            // Partitioner.Create splits 0..blockCount-1 into subranges run on several threads.
            // Each block writes only its own encryptSize slice of dest, so the threads never touch
            // the same bytes.
            var partitioner = Partitioner.Create(0, blockCount);
            Parallel.ForEach(partitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    byte[] block = new byte[decryptSize];
                    Buffer.BlockCopy(data, i * decryptSize, block, 0, decryptSize);

                    block = DecryptProcess(block, exponent, modulus);

                    // Exactly encryptSize bytes are copied from each earlier block, which assumes
                    // every block before the last carried a full chunk, as RsaEncrypt's full
                    // blocks do.
                    Buffer.BlockCopy(block, 0, dest, i * encryptSize, encryptSize);
                }
            });

            return dest;
        }

        /// <summary>
        /// RSA 復号処理を行います。
        /// </summary>
        /// <param name="data">暗号データ</param>
        /// <param name="exponent">復号キー</param>
        /// <param name="modulus">モジュラ</param>
        /// <returns>復号データ</returns>
        private static byte[] DecryptProcess(byte[] data, 
            BigInteger exponent, BigInteger modulus)
        {
            // Turns the big-endian ciphertext block into a non-negative integer;
            // ConvertToBigInteger reverses data in place, and here it is always a fresh copy.
            BigInteger bigData = ConvertToBigInteger(data);
            BigInteger result = BigInteger.ModPow(bigData, exponent, modulus);

            // If ModPow gave a negative value, adding the modulus brings it into 0..modulus-1
            // before the bytes are read.
            if (result.Sign == -1)
            {
                result += modulus;
            }

            // ToByteArray gives the shortest little-endian form, so once reversed, the leading 00
            // of a 00 02 block is absent and the array starts at the 02 byte.
            return RemovePadding(ConvertToBytes(result));
        }

        /// <summary>
        /// byte 配列を BigInteger に変換します。
        /// </summary>
        /// <param name="source">ソースデータ</param>
        /// <returns>BigInteger</returns>
        private static BigInteger ConvertToBigInteger(byte[] source)
        {
            // Reverses the caller's array in place, turning big-endian input into the
            // little-endian order the BigInteger constructor reads.
            Array.Reverse(source);

            int BigIntegerLen = source.Length;
            // The extra trailing zero becomes the most significant byte, keeping the sign bit
            // clear so the value is never read as negative.
            byte[] dest = new byte[BigIntegerLen + 1];

            Buffer.BlockCopy(source, 0, dest, 0, BigIntegerLen);

            return new BigInteger(dest);
        }

        /// <summary>
        /// BigInteger を byte に変換します。
        /// </summary>
        /// <param name="bigData">BigInteger</param>
        /// <returns>byte 配列に変換されたデータ</returns>
        private static byte[] ConvertToBytes(BigInteger bigData)
        {
            byte[] bigNoSign = bigData.ToByteArray();
            // Reversal gives big-endian order with no fixed width: high zero bytes are dropped, so
            // the result may be shorter than the key size.
            Array.Reverse(bigNoSign);
            return bigNoSign;
        }

        /// <summary>
        /// RSA 暗号化アルゴリズムで 0 バイトでない乱数で補完されたブロック可は削除する
        /// </summary>
        /// <param name="data">暗号データ</param>
        /// <returns>ゼロでバイトの乱数列削除されたデータ</returns>
        private static byte[] RemovePadding(byte[] data)
        {
            // Because the leading 00 is gone, index 0 holds 02 and indices 1 to 8 are the at least
            // eight padding bytes, so the 00 separator cannot come before index 9.
            const int offset = 9;

            int limitLength = data.Length;
            for (int j = offset; j < limitLength; j++)
            {
                if (data[j] == 0)
                {
                    // For a 128-byte block whose separator sits at j = 10, the message starts at
                    // 11 and is 127 - 11 = 116 bytes long.
                    int length = j + 1;
                    int rsaEncryptLen = limitLength - length;

                    byte[] ret = new byte[rsaEncryptLen];

                    Buffer.BlockCopy(data, length, ret, 0, rsaEncryptLen);

                    return ret;
                }
            }

            // If no zero separator is found, the block yields no data rather than an exception.
            return new byte[0];
        }
    }
}
