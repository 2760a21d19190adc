using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


using RALNONO.Common.Win32API.Crypt32;

namespace RALNONO.Common.Cryptography
{
    public class CertificateVerificator
    {
        /// <summary>
        /// VerifyRevocation
        /// checks the revocation status of the informed certificate against its issuer
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public static X509ChainStatusFlags VerifyRevocation(X509Certificate2 certificate)
        {
            // Builds with the default chain policy. The result is ignored and only the elements
            // are used; element 0 is the certificate that gets checked.
            X509Chain chain = new X509Chain();
            chain.Build(certificate); // Builds the certificate chain to be used in verifycation

            var stCertRevocationStatus = new CERT_REVOCATION_STATUS();
            stCertRevocationStatus.cbSize = Marshal.SizeOf(stCertRevocationStatus);

            var stCertRevocationPara = new CERT_REVOCATION_PARA();
            stCertRevocationPara.cbSize = Marshal.SizeOf(stCertRevocationPara); // Initializing the structure to be sent to the Win32 API is REALLY important
            // 8 bytes hold a FILETIME. The current local time is converted to UTC file time before
            // it is written.
            stCertRevocationPara.pftTimeToUse = Marshal.AllocHGlobal(8);
            DateTime timeToValidateCertificate = DateTime.Now;
            Marshal.StructureToPtr(timeToValidateCertificate.ToFileTimeUtc(), stCertRevocationPara.pftTimeToUse, false);



            IntPtr[] rgpvCerts = new IntPtr[1];
            rgpvCerts[0] = chain.ChainElements[0].Certificate.Handle;
            if (chain.ChainElements.Count > 1) // Else the issuer is left for CertVerifyRevocation to find
                stCertRevocationPara.pIssuerCert = chain.ChainElements[1].Certificate.Handle; // Since the signer certificate is first on the chain, it's the second object on the chain that is the certificate of his issuer


            // Executes the verification
            bool bNoneRevoked = Crypt32.CertVerifyRevocation(65537, 1, 1, rgpvCerts, 1, ref stCertRevocationPara, ref stCertRevocationStatus);


            // Only a false return is mapped here. A dwError of 0 still maps to NoError.
            if (!bNoneRevoked)
            {
                uint dwStatus = stCertRevocationStatus.dwError;

                switch (dwStatus)
                {
                    case 0:
                        return X509ChainStatusFlags.NoError;


                    case 0x80092010: // CRYPT_E_REVOKED
                        return X509ChainStatusFlags.Revoked; // certificate is revoked


                    case 0x80092013: // CRYPT_E_REVOCATION_OFFLINE
                        return X509ChainStatusFlags.OfflineRevocation;


                    // These codes mean no revocation answer was obtained, so they map to
                    // RevocationStatusUnknown.
                    case 0x80070057: // E_INVALIDARG
                    case 0x80092011: // CRYPT_E_NO_REVOCATION_DLL
                    case 0x80092012: // CRYPT_E_NO_REVOCATION_CHECK
                    case 0x80092014: // CRYPT_E_NOT_IN_REVOCATION_DATABASE
                        return X509ChainStatusFlags.RevocationStatusUnknown;


                    default:
                        // Any other status leaves the revocation status unknown.
                        return X509ChainStatusFlags.RevocationStatusUnknown;

                } // switch (dwStatus)

            } // if (!bNoneRevoked)



            return X509ChainStatusFlags.NoError;
        }


        /// <summary>
        /// CertCaIsMatched
        /// verify the ca used to sign the informed certificate to see if it really was signed by that one
        /// </summary>
        /// <param name="targetCert"></param>
        /// <param name="caCert"></param>
        /// <returns></returns>
        public static bool CertCaIsMatched(X509Certificate2 targetCert, X509Certificate2 caCert)
        {
            // Revocation is not checked, and the Build result is ignored. Only element 1, the
            // direct issuer, is compared, so a CA higher in the chain gives false. Fewer than 2
            // elements, as with a self-signed certificate or an issuer that was not found, also
            // gives false.
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 0);
            chain.ChainPolicy.VerificationTime = DateTime.Now;
            chain.Build(targetCert); //Build the chain.

            if (chain.ChainElements.Count < 2)
                return false;

            if (caCert.Equals(chain.ChainElements[1].Certificate))
                return true;
            else
                return false;
        }
    }
}
