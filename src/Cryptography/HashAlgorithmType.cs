namespace RALNONO.Common.Cryptography
{
    /// <summary>
    /// ハッシュ化アルゴリズムの種類です。
    /// </summary>
    public enum HashAlgorithmType
    {
        /// <summary>
        /// MD5
        /// </summary>
        MD5,

        /// <summary>
        /// SHA1
        /// </summary>
        SHA1,

        /// <summary>
        /// SHA256
        /// </summary>
        SHA256,

        /// <summary>
        /// SHA384
        /// </summary>
        SHA384,

        /// <summary>
        /// SHA512
        /// </summary>
        SHA512
    }
}
