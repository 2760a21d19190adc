namespace RALNONO.Common.Win32API
{
    /// <summary>
    /// Certificate constants of the Windows CryptoAPI.
    /// </summary>
    public static class Cert
    {
        /// <summary>
        /// The CRYPT_KEY_PROV_INFO property of a certificate context.
        /// </summary>
        public const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
    }
}
