using System;
using System.Runtime.InteropServices;

namespace RALNONO.Common.Win32API.CryptUI
{
    /// <summary>
    /// Declarations of cryptui.dll.
    /// </summary>
    public static class CryptUI
    {
        /// <summary>
        /// Imports a certificate, certificate trust list, certificate revocation list or certificate store.
        /// </summary>
        [DllImport("cryptui.dll", SetLastError = true)]
        public static extern bool CryptUIWizImport(int dwFlags, IntPtr hwndParent, IntPtr pwszWizardTitle, ref CRYPTUI_WIZ_IMPORT_SRC_INFO pImportSrc, IntPtr hDestCertStore);
    }

    /// <summary>
    /// The CRYPTUI_WIZ_IMPORT_SRC_INFO structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPTUI_WIZ_IMPORT_SRC_INFO
    {
        /// <summary>
        /// Sequential layout means these fields must keep the native structure's order. dwSize
        /// takes this structure's marshaled size.
        /// </summary>
        public int dwSize;
        public int dwSubjectChoice;
        /// <summary>
        /// Marshaled as a pointer to a null-terminated UTF-16 string, as the wide-character native
        /// field expects.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszFileName;
        public int dwFlags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszPassword;
    }
}
