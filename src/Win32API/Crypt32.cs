using System;
using System.Runtime.InteropServices;

namespace RALNONO.Common.Win32API.Crypt32
{
    /// <summary>
    /// Declarations of crypt32.dll.
    /// </summary>
    public static class Crypt32
    {
        /// <summary>
        /// Gets a property of a certificate context.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

        /// <summary>
        /// Checks the revocation status of the certificates in rgpvContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertVerifyRevocation(uint dwEncodingType, uint dwRevType, uint cContext, IntPtr[] rgpvContext, uint dwFlags, ref CERT_REVOCATION_PARA pRevPara, ref CERT_REVOCATION_STATUS pRevStatus);
    }

    /// <summary>
    /// The CERT_REVOCATION_PARA structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_REVOCATION_PARA
    {
        public int cbSize;
        public IntPtr pIssuerCert;
        public uint cCertStore;
        public IntPtr rgCertStore;
        public IntPtr hCrlStore;
        public IntPtr pftTimeToUse;
    }

    /// <summary>
    /// The CERT_REVOCATION_STATUS structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_REVOCATION_STATUS
    {
        public int cbSize;
        public uint dwIndex;
        public uint dwError;
        public uint dwReason;
        public bool fHasFreshnessTime;
        public uint dwFreshnessTime;
    }
}
