/*
 * Hashes binary or UTF-16 text data with a salt appended, through an abstract base whose
 * subclasses only choose the hash algorithm. The static GetHashDataProvider maps a
 * HashAlgorithmType to one of the five subclasses. The static salt helpers make random nonzero
 * salts, 12 bytes by default. The "ComputeHash…" overloads make a new salt on each call and hand
 * it back through an out parameter. The "…WithSalt" overloads reuse a salt the caller stored
 * earlier, which is how a stored hash is recomputed for comparison. The Base64 string variants
 * wrap the same byte computation.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RALNONO.Common.Cryptography
{
    /// <summary>
    /// ハッシュ値化クラスです。
    /// </summary>
    public abstract class HashDataProvider
    {
        /// <summary>
        /// Each provider instance keeps one HashAlgorithm and reuses it for every hash it computes.
        /// </summary>
        private HashAlgorithm algorithm;

        /// <summary>
        /// HashDataProvider クラスのインスタンスを初期化します
        /// </summary>
        /// <param name="algorithm">ハッシュアルゴリズム</param>
        protected HashDataProvider(HashAlgorithm algorithm)
        {
            this.algorithm = algorithm;
        }

        /// <summary>
        /// ソルトを生成します。
        /// </summary>
        /// <param name="size">ソルトのサイズ</param>
        /// <returns>ソルト</returns>
        public static byte[] GenerateSalt(int size)
        {
            // A size of 0 gives an empty salt, which leaves the hash input equal to the data
            // alone.
            byte[] salt = new byte[size];

            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                // GetNonZeroBytes excludes 0x00, so each salt byte takes one of 255 values.
                rng.GetNonZeroBytes(salt);
                return salt;
            }
        }

        /// <summary>
        /// ソルトを生成します。
        /// </summary>
        /// <returns>ソルト</returns>
        public static byte[] GenerateSalt()
        {
            // The default salt is 12 bytes, which encodes to 16 Base64 characters in
            // GenerateSaltString.
            return GenerateSalt(12);
        }

        /// <summary>
        /// ソルト文字列を生成します。
        /// </summary>
        /// <param name="size">ソルトのサイズ</param>
        /// <returns>ソルト</returns>
        public static string GenerateSaltString(int size)
        {
            byte[] salt = GenerateSalt(size);
            return Convert.ToBase64String(salt);
        }

        /// <summary>
        /// ソルト文字列を生成します。
        /// </summary>
        /// <returns>ソルト</returns>
        public static string GenerateSaltString()
        {
            return GenerateSaltString(12);
        }

        /// <summary>
        /// ハッシュ化クラスを生成します。
        /// </summary>
        /// <param name="type">ハッシュ化アルゴリズム</param>
        /// <returns>ハッシュ化クラスのインスタンス</returns>
        public static HashDataProvider GetHashDataProvider(HashAlgorithmType type)
        {
            // A new provider, and with it a new algorithm object, is created on every call. Any
            // value outside the five listed types throws NotSupportedException.
            switch (type)
            {
                case HashAlgorithmType.MD5:
                    return new MD5HashDataProvider();
                case HashAlgorithmType.SHA1:
                    return new SHA1HashDataProvider();
                case HashAlgorithmType.SHA256:
                    return new SHA256HashDataProvider();
                case HashAlgorithmType.SHA384:
                    return new SHA384HashDataProvider();
                case HashAlgorithmType.SHA512:
                    return new SHA512HashDataProvider();
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// ハッシュ化を行います。
        /// </summary>
        /// <param name="data">ハッシュ化を行うデータ</param>
        /// <param name="salt">ハッシュ化時に使用するソルト</param>
        /// <returns>ハッシュ化したデータ</returns>
        public virtual byte[] ComputeHashWithSalt(byte[] data, byte[] salt)
        {
            int dataLen = data.Length;
            int saltLen = salt.Length;
            // The hash input is the data followed by the salt. For 4 data bytes and a 12-byte salt
            // it is a 16-byte buffer with the salt at offset 4, and a verifier must use the same
            // order.
            byte[] saltData = new byte[dataLen + saltLen];

            Buffer.BlockCopy(data, 0, saltData, 0, dataLen);
            Buffer.BlockCopy(salt, 0, saltData, dataLen, saltLen);
            return algorithm.ComputeHash(saltData);
        }

        /// <summary>
        /// ハッシュ化を行います。
        /// </summary>
        /// <param name="data">ハッシュ化を行うデータ</param>
        /// <param name="salt">ハッシュ化時に作成したソルト</param>
        /// <returns>ハッシュ化したデータ</returns>
        public virtual byte[] ComputeHash(byte[] data, out byte[] salt)
        {
            // A fresh random salt is made on every call, so hashing the same data twice gives
            // different results. The returned salt must be stored to check the hash later through
            // ComputeHashWithSalt.
            salt = GenerateSalt();
            return ComputeHashWithSalt(data, salt);
        }

        /// <summary>
        /// ハッシュ化を行います。
        /// </summary>
        /// <param name="data">ハッシュ化を行うデータ</param>
        /// <param name="salt">ハッシュ化時に使用するソルト</param>
        /// <returns>ハッシュ化したデータ</returns>
        public virtual byte[] ComputeHashWithSalt(string data, byte[] salt)
        {
            // Text is hashed as UTF-16 bytes, so a check must use the same string overload and not
            // a UTF-8 encoding of the text.
            byte[] binaryData = Encoding.Unicode.GetBytes(data);
            return ComputeHashWithSalt(binaryData, salt);
        }

        /// <summary>
        /// ハッシュ化を行います。
        /// </summary>
        /// <param name="data">ハッシュ化を行うデータ</param>
        /// <param name="salt">ハッシュ化時に作成したソルト</param>
        /// <returns>ハッシュ化したデータ</returns>
        public virtual byte[] ComputeHash(string data, out byte[] salt)
        {
            salt = GenerateSalt();
            return ComputeHashWithSalt(data, salt);
        }

        /// <summary>
        /// ハッシュ化を行います。
        /// </summary>
        /// <param name="data">ハッシュ化を行うデータ</param>
        /// <param name="salt">ハッシュ化時に使用するソルト</param>
        /// <returns>ハッシュ化したデータ</returns>
        public virtual string ComputeHashStringWithSalt(byte[] data, byte[] salt)
        {
            // Only the hash is Base64-encoded; the salt remains the caller's byte array.
            byte[] hashValue = ComputeHashWithSalt(data, salt);
            return Convert.ToBase64String(hashValue);
        }

        /// <summary>
        /// ハッシュ化を行います。
        /// </summary>
        /// <param name="data">ハッシュ化を行うデータ</param>
        /// <param name="salt">ハッシュ化時に作成したソルト</param>
        /// <returns>ハッシュ化したデータ</returns>
        public virtual string ComputeHashString(byte[] data, out byte[] salt)
        {
            // As with ComputeHash, a new salt is generated here and returned through salt as raw
            // bytes.
            salt = GenerateSalt();

            byte[] hashValue = ComputeHashWithSalt(data, salt);
            return Convert.ToBase64String(hashValue);
        }

        /// <summary>
        /// ハッシュ化を行います。
        /// </summary>
        /// <param name="data">ハッシュ化を行うデータ</param>
        /// <param name="salt">ハッシュ化時に使用するソルト</param>
        /// <returns>ハッシュ化したデータ</returns>
        public virtual string ComputeHashStringWithSalt(string data, byte[] salt)
        {
            byte[] hashValue = ComputeHashWithSalt(data, salt);
            return Convert.ToBase64String(hashValue);
        }

        /// <summary>
        /// ハッシュ化を行います。
        /// </summary>
        /// <param name="data">ハッシュ化を行うデータ</param>
        /// <param name="salt">ハッシュ化時に作成したソルト</param>
        /// <returns>ハッシュ化したデータ</returns>
        public virtual string ComputeHashString(string data, out byte[] salt)
        {
            salt = GenerateSalt();

            byte[] hashValue = ComputeHashWithSalt(data, salt);
            return Convert.ToBase64String(hashValue);
        }

        /// <summary>
        /// ハッシュ化を行います。
        /// </summary>
        /// <param name="data">ハッシュ化を行うデータ</param>
        /// <param name="salt">ハッシュ化時に使用するソルト</param>
        /// <returns>ハッシュ化したデータ</returns>
        public virtual string ComputeHashStringWithSalt(string data, string salt)
        {
            // The salt string must be Base64, such as one from GenerateSaltString or the
            // string-salt ComputeHashString; otherwise FromBase64String throws.
            byte[] hashValue = ComputeHashWithSalt(
                data, Convert.FromBase64String(salt));

            return Convert.ToBase64String(hashValue);
        }

        /// <summary>
        /// ハッシュ化を行います。
        /// </summary>
        /// <param name="data">ハッシュ化を行うデータ</param>
        /// <param name="salt">ハッシュ化時に作成したソルト</param>
        /// <returns>ハッシュ化したデータ</returns>
        public virtual string ComputeHashString(string data, out string salt)
        {
            byte[] binarySalt = GenerateSalt();
            // The salt is returned as Base64 text and can be passed as-is to
            // ComputeHashStringWithSalt(string, string) to recompute the same hash.
            salt = Convert.ToBase64String(binarySalt);

            byte[] hashValue = ComputeHashWithSalt(data, binarySalt);

            return Convert.ToBase64String(hashValue);
        }
    }

    /// <summary>
    /// MD5ハッシュ値化クラスです。
    /// </summary>
    public class MD5HashDataProvider : HashDataProvider
    {
        /// <summary>
        /// HashDataProvider クラスのインスタンスを初期化します
        /// </summary>
        public MD5HashDataProvider()
            : base(new MD5CryptoServiceProvider())
        { }
    }

    /// <summary>
    /// SHA1ハッシュ値化クラスです。
    /// </summary>
    public class SHA1HashDataProvider : HashDataProvider
    {
        /// <summary>
        /// HashDataProvider クラスのインスタンスを初期化します
        /// </summary>
        public SHA1HashDataProvider()
            : base(new SHA1CryptoServiceProvider())
        { }
    }

    /// <summary>
    /// SHA256ハッシュ値化クラスです。
    /// </summary>
    public class SHA256HashDataProvider : HashDataProvider
    {
        /// <summary>
        /// HashDataProvider クラスのインスタンスを初期化します
        /// </summary>
        public SHA256HashDataProvider()
            : base(new SHA256CryptoServiceProvider())
        { }
    }

    /// <summary>
    /// SHA384ハッシュ値化クラスです。
    /// </summary>
    public class SHA384HashDataProvider : HashDataProvider
    {
        /// <summary>
        /// HashDataProvider クラスのインスタンスを初期化します
        /// </summary>
        public SHA384HashDataProvider()
            : base(new SHA384CryptoServiceProvider())
        { }
    }

    /// <summary>
    /// SHA512ハッシュ値化クラスです。
    /// </summary>
    public class SHA512HashDataProvider : HashDataProvider
    {
        /// <summary>
        /// HashDataProvider クラスのインスタンスを初期化します
        /// </summary>
        public SHA512HashDataProvider()
            : base(new SHA512CryptoServiceProvider())
        { }
    }
}
