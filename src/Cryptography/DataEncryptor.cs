/*
 * Provides the encryption half of the library, producing data that DataDecryptor reverses: Windows
 * DPAPI protection, AES with a random IV placed in front of the ciphertext, and RSA in two forms.
 * Wrapper overloads turn text into UTF-16 bytes (UTF-8 for AES text) and return Base64, delegating
 * to one core byte[] method per algorithm. One RSA form uses RSACryptoServiceProvider per block.
 * The other builds the 00 02 padding itself and runs BigInteger.ModPow with the public or private
 * exponent over blocks in parallel. A lazily created random generator, held through a weak
 * reference, supplies the nonzero padding bytes.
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
    /// データ暗号化を行うクラスです。
    /// </summary>
    public class DataEncryptor
    {
        /// <summary>
        /// Held weakly so the generator can be reclaimed between uses; the Rng getter recreates it
        /// whenever the target has been collected.
        /// </summary>
        private static WeakReference<RNGCryptoServiceProvider> rng;

        /// <summary>
        /// 暗号化用の乱数生成クラスを取得します。
        /// </summary>
        private static RNGCryptoServiceProvider Rng
        {
            get
            {
                RNGCryptoServiceProvider ret;
                
                // On the first access the WeakReference itself is created; after that, only its
                // target is replaced when garbage collection has cleared it.
                if (rng == null)
                {
                    ret = new RNGCryptoServiceProvider();
                    rng = new WeakReference<RNGCryptoServiceProvider>(ret);
                }
                else if (rng.TryGetTarget(out ret) == false)
                {
                    ret = new RNGCryptoServiceProvider();
                    rng.SetTarget(ret);
                }

                // ret stays strongly referenced for as long as the caller holds it, so the
                // generator cannot be collected while it is in use.
                return ret;
            }
        }

        /// <summary>
        /// Data Protection API (DAPI) を利用して、データを暗号化します。
        /// </summary>
        /// <param name="text">暗号化対象データ</param>
        /// <param name="scope">データ保護範囲</param>
        /// <returns>暗号化したデータ</returns>
        public static string Encrypt(string text, DataProtectionScope scope)
        {
            // The text is encoded as UTF-16, which DataDecryptor.Decrypt(string, scope) decodes
            // the same way.
            byte[] binaryData = Encoding.Unicode.GetBytes(text);

            return Convert.ToBase64String(
                Encrypt(binaryData, null /* No Entropy */, scope));
        }

        /// <summary>
        /// Data Protection API (DAPI) を利用して、データを暗号化します。
        /// </summary>
        /// <param name="text">暗号化対象データ</param>
        /// <param name="entropy">追加情報を含む暗号化/復号化キー</param>
        /// <param name="scope">データ保護範囲</param>
        /// <returns>暗号化したデータ</returns>
        public static string Encrypt(string text, string entropy, DataProtectionScope scope)
        {
            byte[] binaryData =
                Encoding.Unicode.GetBytes(text);

            // Null and empty entropy both mean no entropy, matching how DataDecryptor turns
            // entropy strings into bytes.
            byte[] entBinaryData =
                string.IsNullOrEmpty(entropy) ?
                    null : Encoding.Unicode.GetBytes(entropy);

            return Convert.ToBase64String(
                Encrypt(binaryData, entBinaryData, scope));
        }

        /// <summary>
        /// Data Protection API (DAPI) を利用して、データを暗号化します。
        /// </summary>
        /// <param name="data">暗号化対象データ</param>
        /// <param name="optionalEntropy">追加情報を含む暗号化/復号化キー</param>
        /// <param name="scope">データ保護範囲</param>
        /// <returns>暗号化したデータ</returns>
        public static string EncryptBinaryToString(byte[] data, byte[] optionalEntropy, DataProtectionScope scope)
        {
            return Convert.ToBase64String(
                Encrypt(data, optionalEntropy, scope));
        }

        /// <summary>
        /// Data Protection API (DAPI) を利用して、データを暗号化します。
        /// </summary>
        /// <param name="text">暗号化対象データ</param>
        /// <param name="entropy">追加情報を含む暗号化/復号化キー</param>
        /// <param name="scope">データ保護範囲</param>
        /// <returns>暗号化したデータ</returns>
        public static byte[] EncryptStringToBinary(string text, string entropy, DataProtectionScope scope)
        {
            byte[] binaryData =
                Encoding.Unicode.GetBytes(text);

            byte[] entBinaryData =
                string.IsNullOrEmpty(entropy) ?
                    null : Encoding.Unicode.GetBytes(entropy);

            return Encrypt(binaryData, entBinaryData, scope);
        }

        /// <summary>
        /// Data Protection API (DAPI) を利用して、データを暗号化します。
        /// </summary>
        /// <param name="data">暗号化対象データ</param>
        /// <param name="optionalEntropy">追加情報を含む暗号化/復号化キー</param>
        /// <param name="scope">データ保護範囲</param>
        /// <returns>暗号化したデータ</returns>
        public static byte[] Encrypt(byte[] data, byte[] optionalEntropy, DataProtectionScope scope)
        {
            // The protected blob can be unprotected only under the same scope (the same user, or
            // the same machine) and with the same entropy bytes.
            return ProtectedData.Protect(data, optionalEntropy, scope);
        }

        /// <summary>
        /// AES アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="text">暗号化対象データ</param>
        /// <param name="key">暗号化キー</param>
        /// <returns>暗号化データ</returns>
        public static string AesEncrypt(string text, byte[] key)
        {
            // The text is written by StreamWriter, so the plaintext bytes are UTF-8, unlike the
            // UTF-16 used by the DPAPI and RSA text overloads.
            byte[] ret = AesEncryptToBinary(text, key);
            return Convert.ToBase64String(ret);
        }

        /// <summary>
        /// AES アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="data">暗号化対象データ</param>
        /// <param name="key">暗号化キー</param>
        /// <returns>暗号化データ</returns>
        public static byte[] AesEncrypt(byte[] data, byte[] key)
        {
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                // The key must be 16, 24 or 32 bytes; any other length throws
                // CryptographicException here.
                aes.Key = key;

                using (MemoryStream ms = new MemoryStream())
                {
                    // A new provider generates a random IV. Writing it first means output = 16 IV
                    // bytes + ciphertext, the layout DataDecryptor.AesDecrypt reads back.
                    byte[] IV = aes.IV;
                    ms.Write(IV, 0, IV.Length);

                    using (ICryptoTransform transform = aes.CreateEncryptor())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                        {
                            cs.Write(data, 0, data.Length);
                            // FlushFinalBlock pads the last block (PKCS7 by default), so 20
                            // plaintext bytes become 32 bytes of ciphertext, 48 bytes in all with
                            // the IV.
                            cs.FlushFinalBlock();
                            // ms is read before the CryptoStream is disposed, because disposing it
                            // also closes ms.
                            return ms.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// AES アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="data">暗号化対象データ</param>
        /// <param name="key">暗号化キー</param>
        /// <returns>暗号化データ</returns>
        public static string AesEncryptToString(byte[] data, byte[] key)
        {
            byte[] ret = AesEncrypt(data, key);
            return Convert.ToBase64String(ret);
        }

        /// <summary>
        /// AES アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="text">暗号化対象データ</param>
        /// <param name="key">暗号化キー</param>
        /// <returns>暗号化データ</returns>
        public static byte[] AesEncryptToBinary(string text, byte[] key)
        {
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                aes.Key = key;

                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] IV = aes.IV;
                    // The IV goes into ms directly, ahead of the CryptoStream, so it stays
                    // unencrypted and the decryptor can read it first.
                    ms.Write(IV, 0, IV.Length);

                    using (ICryptoTransform transform = aes.CreateEncryptor())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                        {
                            using (StreamWriter sw = new StreamWriter(cs))
                            {
                                sw.Write(text);
                                // Flushing the writer pushes its buffered characters into the
                                // CryptoStream before FlushFinalBlock adds the padding. Without
                                // this step, the last characters would be left out of the
                                // ciphertext.
                                sw.Flush();
                                cs.FlushFinalBlock();
                                return ms.ToArray();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="text">暗号化対象データ</param>
        /// <param name="publicKey">パブリックキー</param>
        /// <returns>暗号化データ</returns>
        public static string RsaEncrypt(string text, string publicKey)
        {
            // UTF-16 text bytes here pair with DataDecryptor.RsaDecrypt(string, privateKey), which
            // decodes with Encoding.Unicode.
            byte[] src = Encoding.Unicode.GetBytes(text);
            byte[] dest = RsaEncrypt(src, publicKey);

            return Convert.ToBase64String(dest);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="data">暗号化対象データ</param>
        /// <param name="publicKey">パブリックキー</param>
        /// <returns>暗号化データ</returns>
        public static string RsaEncryptToString(byte[] data, string publicKey)
        {
            byte[] ret = RsaEncrypt(data, publicKey);
            return Convert.ToBase64String(ret);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="text">暗号化対象データ</param>
        /// <param name="publicKey">パブリックキー</param>
        /// <returns>暗号化データ</returns>
        public static byte[] RsaEncryptToBinary(string text, string publicKey)
        {
            byte[] src = Encoding.Unicode.GetBytes(text);
            return RsaEncrypt(src, publicKey);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="data">暗号化対象データ</param>
        /// <param name="publicKey">パブリックキー</param>
        /// <returns>暗号化データ</returns>
        public static byte[] RsaEncrypt(byte[] data, string publicKey)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Only the public parameters are needed, since Encrypt below uses the public key.
                rsa.FromXmlString(publicKey);

                // This equals the key size in bytes minus the 11 bytes of PKCS#1 v1.5 padding: a
                // 1024-bit key gives (640 / 8) + 37 = 117, and a 2048-bit key gives 245.
                int encryptSize = (rsa.KeySize - 384) / 8 + 37;
                int decryptSize = rsa.KeySize / 8;

                byte[] ret = null;

                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buffer = new byte[encryptSize];

                    int i = 0;
                    // The loop stops one chunk early so that the final chunk, full or partial, is
                    // always handled by the tail step below. With 234 bytes and a 117-byte chunk,
                    // the loop runs once and the tail takes the remaining 117 bytes.
                    int limitLength = data.Length - encryptSize;
                    while (i < limitLength)
                    {
                        Buffer.BlockCopy(data, i, buffer, 0, encryptSize);

                        // Passing false selects PKCS#1 v1.5 padding; each block comes back as
                        // exactly decryptSize bytes.
                        ret = rsa.Encrypt(buffer, false);

                        // Writing decryptSize bytes per block keeps every ciphertext block the
                        // same length, which DataDecryptor.RsaDecrypt relies on to split the
                        // input.
                        ms.Write(ret, 0, decryptSize);

                        i += encryptSize;
                    }

                    limitLength = data.Length;
                    // This handles the last 1 to encryptSize bytes. Empty data skips both the loop
                    // and this step, so the result is an empty array.
                    if (i < limitLength)
                    {
                        limitLength -= i;

                        buffer = new byte[limitLength];
                        Buffer.BlockCopy(data, i, buffer, 0, limitLength);

                        ret = rsa.Encrypt(buffer, false);

                        ms.Write(ret, 0, ret.Length);
                    }

                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="text">暗号化対象データ</param>
        /// <param name="encryptKey">暗号化キー</param>
        /// <param name="usePrivateKey">プライベートキーで暗号化する場合は true、パブリックキーを使用する場合は false</param>
        /// <returns>暗号化データ</returns>
        /// <remarks>usePrivateKey が true の場合はプライベートキー、false の場合はパブリックキーを指定します</remarks>
        public static string RsaEncrypt(string text, string encryptKey, bool usePrivateKey = false)
        {
            // The default usePrivateKey = false encrypts with the public exponent, the pairing
            // DataDecryptor's default of true reverses.
            byte[] src = Encoding.Unicode.GetBytes(text);
            byte[] dest = RsaEncrypt(src, encryptKey, usePrivateKey);

            return Convert.ToBase64String(dest);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="data">暗号化対象データ</param>
        /// <param name="encryptKey">暗号化キー</param>
        /// <param name="usePrivateKey">プライベートキーで暗号化する場合は true、パブリックキーを使用する場合は false</param>
        /// <returns>暗号化データ</returns>
        /// <remarks>usePrivateKey が true の場合はプライベートキー、false の場合はパブリックキーを指定します</remarks>
        public static string RsaEncryptToString(byte[] data, string encryptKey, bool usePrivateKey = false)
        {
            byte[] ret = RsaEncrypt(data, encryptKey, usePrivateKey);
            return Convert.ToBase64String(ret);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="text">暗号化対象データ</param>
        /// <param name="encryptKey">暗号化キー</param>
        /// <param name="usePrivateKey">プライベートキーで暗号化する場合は true、パブリックキーを使用する場合は false</param>
        /// <returns>暗号化データ</returns>
        /// <remarks>usePrivateKey が true の場合はプライベートキー、false の場合はパブリックキーを指定します</remarks>
        public static byte[] RsaEncryptToBinary(string text, string encryptKey, bool usePrivateKey = false)
        {
            byte[] src = Encoding.Unicode.GetBytes(text);
            return RsaEncrypt(src, encryptKey, usePrivateKey);
        }

        /// <summary>
        /// RSA アルゴリズムを使用して、データ暗号化を行います。
        /// </summary>
        /// <param name="data">暗号化対象データ</param>
        /// <param name="encryptKey">暗号化キー</param>
        /// <param name="usePrivateKey">プライベートキーで暗号化する場合は true、パブリックキーを使用する場合は false</param>
        /// <returns>暗号化データ</returns>
        /// <remarks>usePrivateKey が true の場合はプライベートキー、false の場合はパブリックキーを指定します</remarks>
        public static byte[] RsaEncrypt(byte[] data, string encryptKey, bool usePrivateKey = false)
        {
            int encryptSize = 0;
            int decryptSize = 0;
            const int paddingSize = 11;

            BigInteger exponent = new BigInteger();
            BigInteger modulus = new BigInteger();

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(encryptKey);

                // ExportParameters(true) requires the private key in the XML and throws when only
                // a public key is supplied.
                RSAParameters rsaParam = rsa.ExportParameters(usePrivateKey);

                decryptSize = rsa.KeySize / 8;
                // For a 2048-bit key, decryptSize is 256 and encryptSize is 245, the data placed
                // in each block beneath its 11 bytes of padding.
                encryptSize = decryptSize - paddingSize;

                // Using D instead of the public Exponent produces blocks that only the public key
                // can open, through DataDecryptor.RsaDecrypt with usePrivateKey false.
                exponent = ConvertToBigInteger(usePrivateKey ? rsaParam.D : rsaParam.Exponent);
                modulus = ConvertToBigInteger(rsaParam.Modulus);
            }

            // supports multi-blocks
            int blockCount = Math.DivRem(data.Length, encryptSize, out int remainderSize);

            // One output block per chunk, counting a partial last chunk. In the example that is 3
            // * 128 = 384 bytes, and empty data gives an empty array.
            var result = remainderSize == 0 ?
                new byte[blockCount * decryptSize] : new byte[(blockCount + 1) * decryptSize];

            if (blockCount > 0)
            {
                var partitioner = Partitioner.Create(0, blockCount);
                // Full blocks run in parallel. Each writes only to its own decryptSize slice of
                // result, at i * decryptSize, so no locking is needed.
                Parallel.ForEach(partitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        var src = new byte[encryptSize];
                        Buffer.BlockCopy(data, i * encryptSize, src, 0, encryptSize);

                        // src is a fresh copy for each block, since padding and
                        // ConvertToBigInteger build and reverse arrays that must not be the
                        // caller's data.
                        src = EncryptProcess(src, exponent, modulus, decryptSize);

                        Buffer.BlockCopy(src, 0, result, i * decryptSize, decryptSize);
                    }
                });
            }

            if (remainderSize > 0)
            {
                byte[] remainder = new byte[remainderSize];
                Buffer.BlockCopy(data, blockCount * encryptSize, remainder, 0, remainderSize);

                // The short last chunk gets more padding than a full one. A 16-byte remainder in a
                // 128-byte block receives 112 bytes of padding, 109 of them random.
                remainder = EncryptProcess(remainder, exponent, modulus, decryptSize);

                // The remainder's block is placed last, where DataDecryptor expects the only block
                // that may hold fewer than encryptSize data bytes.
                Buffer.BlockCopy(remainder, 0, result, blockCount * decryptSize, decryptSize);
            }

            return result;
        }

        /// <summary>
        /// RSA 暗号処理を行います。
        /// </summary>
        /// <param name="data">暗号化対象データ</param>
        /// <param name="exponent">暗号化キー</param>
        /// <param name="modulus">モジュラ</param>
        /// <param name="bufferSize">暗号ブロックのサイズ</param>
        /// <returns>暗号化データ</returns>
        private static byte[] EncryptProcess(byte[] data,
            BigInteger exponent, BigInteger modulus, int bufferSize)
        {
            // For a full 117-byte chunk in a 128-byte block this is 11, the smallest amount
            // AddPadding can take, since it needs at least 3 framing bytes.
            int paddingLength = bufferSize - data.Length;

            byte[] padding = AddPadding(data, paddingLength);
            // The padded block starts with 00 02, so as an integer it is below the modulus and
            // ModPow reduces it without loss.
            BigInteger bigData = ConvertToBigInteger(padding);

            BigInteger result = BigInteger.ModPow(bigData, exponent, modulus);

            // If ModPow gave a negative value, adding the modulus brings it into 0..modulus-1
            // before serializing.
            if (result.Sign == -1)
            {
                result += modulus;
            }

            // Serializes to exactly bufferSize bytes, so a result with leading zero bytes still
            // fills a full block.
            return ConvertToBytes(result, bufferSize);
        }

        /// <summary>
        /// byte 配列を BigInteger に変換します
        /// </summary>
        /// <param name="source">ソースデータ</param>
        /// <returns>BigInteger</returns>
        private static BigInteger ConvertToBigInteger(byte[] source)
        {
            // Reverses the given array in place; every caller in this class passes a freshly built
            // array.
            Array.Reverse(source);

            int BigIntegerLen = source.Length;
            // The added high zero byte keeps the BigInteger non-negative even when the top source
            // byte has its high bit set.
            byte[] dest = new byte[BigIntegerLen + 1];

            Buffer.BlockCopy(source, 0, dest, 0, BigIntegerLen);

            return new BigInteger(dest);
        }

        /// <summary>
        /// RSA 暗号化アルゴリズムで 0 バイトでない乱数でデータを補完します
        /// </summary>
        /// <param name="data">暗号対象データ</param>
        /// <param name="paddingLength">補完データ量</param>
        /// <returns>RSA暗号化アルゴリズムパディングデータ付きデータ</returns>
        private static byte[] AddPadding(byte[] data, int paddingLength)
        {
            // Three bytes of the padding area are fixed framing (00, 02, and the 00 separator), so
            // the remaining paddingLength - 3 bytes are random.
            byte[] padding = new byte[paddingLength - 3];
            byte[] paddingData = new byte[data.Length + paddingLength];

            // Nonzero bytes are required so that the first zero after the 02 header marks the
            // start of the data, which is how DataDecryptor's RemovePadding finds it.
            Rng.GetNonZeroBytes(padding);

            paddingData[0] = 0;
            paddingData[1] = 2;

            Buffer.BlockCopy(padding, 0, paddingData, 2, padding.Length);

            // With paddingLength 11 the layout is 00 02, eight random bytes at indices 2 to 9, the
            // separator 00 at index 10, and the data from index 11 on.
            paddingData[paddingLength - 1] = 0;
            Buffer.BlockCopy(data, 0, paddingData, paddingLength, data.Length);

            return paddingData;
        }

        /// <summary>
        /// BigInteger を byte に変換します
        /// </summary>
        /// <param name="x">BignNteger</param>
        /// <param name="xLen">結果配列の長さ</param>
        /// <returns>ソースデータ</returns>
        private static byte[] ConvertToBytes(BigInteger x, int xLen)
        {
            byte[] val = new byte[xLen];

            // Takes the lowest byte each round until x is exhausted or xLen bytes are filled. For
            // x = 0x0102 and xLen 4, val becomes [02, 01, 00, 00].
            for (int i = 0; x > 0 && i < val.Length; x >>= 8)
            {
                val[i++] = (byte)(x % 256);
            }

            // Reversing gives big-endian order with zero bytes in front, so the example becomes
            // [00, 00, 01, 02].
            Array.Reverse(val);

            return val;
        }
    }
}
