using System.Security.Cryptography.X509Certificates;

namespace RALNONO.Common.Cryptography
{
    /// <summary>
    /// Stores the information needed to find a certificate in the X509 certificate store.
    /// </summary>
    public class CertificateReference
    {
        public CertificateReference(StoreLocation storeLocation, StoreName storeName, X509FindType findType, string findValue)
        {
            this.StoreLocation = storeLocation;
            this.StoreName = storeName;
            this.FindType = findType;
            // Null becomes an empty string here only; the FindValue setter still accepts null. The
            // value is later passed to the store search unchanged.
            this.FindValue = findValue ?? string.Empty;
        }

        public StoreLocation StoreLocation { get; set; }

        public StoreName StoreName { get; set; }

        public X509FindType FindType { get; set; }

        public string FindValue { get; set; }
    }
}
