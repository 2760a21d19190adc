/*
 * Finds certificates in Windows certificate stores, maps a certificate's stored key to an RSA
 * provider, removes certificates and checks certificate chains. Store lookups copy matching
 * certificates out before resetting the store's certificate objects and closing the store. Chain
 * checks build the chain first with cached revocation data and then online. TryVerify, InstallCrls
 * and InstallCaCertificates also read the CRL distribution point and authority information access
 * URLs from each chain element. Each file is downloaded into the user's local application data
 * folder, imported without UI into the current user's intermediate CA store, and then deleted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Text;

using RALNONO.Common.Win32API;
using RALNONO.Common.Win32API.Crypt32;
using RALNONO.Common.Win32API.CryptUI;


namespace RALNONO.Common.Cryptography
{
    /// <summary>
    /// Provides functions for finding and using certificates using the X509 API.
    /// </summary>
    public static class CertificateFunctions
    {
        /// <summary>
        /// Subject choice telling CryptUIWizImport that pwszFileName names a file to import.
        /// </summary>
        private const int CRYPTUI_WIZ_IMPORT_SUBJECT_FILE = 0x01;

        /// <summary>
        /// Suppresses all wizard UI so the import runs unattended.
        /// </summary>
        private const int CRYPTUI_WIZ_NO_UI = 0x0001;

        /// <summary>
        /// Combined with the no-UI flag, this keeps the import in the store handle that
        /// InstallCertificate passes, rather than letting the wizard choose a store.
        /// </summary>
        private const int CRYPTUI_WIZ_IMPORT_NO_CHANGE_DEST_STORE = 0x00010000;


        /// <summary>
        /// Unpacks the reference into the four-argument overload; a null reference fails here on
        /// the first property access.
        /// </summary>
        public static X509Certificate2 GetCertificate(CertificateReference reference)
        {
            return GetCertificate(reference.FindType, reference.FindValue, reference.StoreLocation, reference.StoreName);
        }


        /// <summary>
        /// Gets the first certificate that matches the specified find type and value.
        /// </summary>
        /// <exception cref="Exception">More than one certificate was found.</exception>
        public static X509Certificate2 GetCertificate(X509FindType findType, object findValue, StoreLocation location, StoreName name)
        {
            X509Store store = new X509Store(name, location);
            X509Certificate2Collection found = null;

            store.Open(OpenFlags.ReadOnly);

            try
            {
                // The final false also matches certificates that are expired or fail chain
                // validation, so selection rests on the find value alone.
                found = store.Certificates.Find(findType, findValue, false);

                // Exactly one match is accepted; no match and several matches each throw
                // ApplicationException with a resource message.
                switch (found.Count)
                {
                    case 0: throw new ApplicationException(Properties.Resources.CertificateNotFound);
                    // A new object is returned so the caller's certificate stays usable after the
                    // finally block resets the store's certificate objects and closes the store.
                    case 1: return new X509Certificate2(found[0]);
                    default: throw new ApplicationException(Properties.Resources.MoreThanOneCertificateFound);
                }
            }
            finally
            {
                // Runs on both the return path and the throw path, releasing the native contexts
                // held by the store's certificate objects.
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    certificate.Reset();
                }

                store.Close();
            }
        }

        /// <summary>
        /// Gets a certificate matching the specified subject name.
        /// </summary>
        /// <exception cref="Exception">More than one certificate was found.</exception>
        public static X509Certificate2 GetCertificate(StoreName name, StoreLocation location, string subjectName)
        {
            // FindBySubjectName matches on a part of the subject name, so a short name can hit
            // several certificates and make the call throw.
            return GetCertificate(X509FindType.FindBySubjectName, subjectName, location, name);
        }

        /// <summary>
        /// Gets a collection of certificates matching the specified subject names.
        /// </summary>
        public static X509Certificate2Collection GetCertificates(StoreName name, StoreLocation location, IEnumerable<string> subjectNames)
        {
            // Uses the same store handling as GetCertificate: a read-only open, then a reset of
            // the store's certificate objects and a close in finally, which is why each match is
            // copied.
            X509Store store = new X509Store(name, location);
            X509Certificate2Collection found = new X509Certificate2Collection();

            store.Open(OpenFlags.ReadOnly);

            try
            {
                // Matches for each name are appended in turn, so a certificate matched by two
                // names appears twice, and an empty name list yields an empty collection.
                foreach (string subjectName in subjectNames)
                {
                    foreach (X509Certificate2 entry in store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, false))
                    {
                        found.Add(new X509Certificate2(entry));
                    }
                }
            }
            finally
            {
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    certificate.Reset();
                }

                store.Close();
            }

            return found;
        }

        /// <summary>
        /// Initializes an RSACryptoServiceProvider from an X509 certificate.
        /// </summary>
        public static RSACryptoServiceProvider CreateRSACryptoServiceProvider(X509Certificate2 x509)
        {
            IntPtr handle = x509.Handle;

            UInt32 size = 0;

            IntPtr ptr = IntPtr.Zero;

            // With a zero pointer this call only reports, in size, how many bytes the key provider
            // info property needs.
            bool successForKProvInfo = Crypt32.CertGetCertificateContextProperty(handle, Cert.CERT_KEY_PROV_INFO_PROP_ID, ptr, ref size);

            // If the size query fails, one more call is made with a 4-byte buffer, which also
            // updates size; a second failure throws ArgumentException whose message is the Win32
            // error code, as for a certificate with no key provider property.
            if (!successForKProvInfo)
            {
                size = 4;

                ptr = Marshal.AllocHGlobal(new IntPtr(size));

                successForKProvInfo = Crypt32.CertGetCertificateContextProperty(handle, Cert.CERT_KEY_PROV_INFO_PROP_ID, ptr, ref size);

                if (!successForKProvInfo)
                {
                    int err = Marshal.GetLastWin32Error();

                    throw new ArgumentException(err.ToString(), "x509");
                }
            }

            if (size == 0)
            {
                int err = Marshal.GetLastWin32Error();

                throw new ArgumentException(err.ToString(), "x509");
            }

            // The real buffer is allocated from the reported size and filled by this third call.
            ptr = Marshal.AllocHGlobal((int)size);

            successForKProvInfo = Crypt32.CertGetCertificateContextProperty(handle, Cert.CERT_KEY_PROV_INFO_PROP_ID, ptr, ref size);

            if (!successForKProvInfo)
            {
                throw new ArgumentException(Marshal.GetLastWin32Error().ToString(), "x509");
            }

            // The buffer holds a CRYPT_KEY_PROV_INFO: the container name pointer at offset 0, the
            // provider name pointer one pointer width in, and the provider type after both, so a
            // 64-bit process reads the type at byte 16.
            int providerType = Marshal.ReadInt32(ptr, 2 * IntPtr.Size);
            string providerName = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptr, IntPtr.Size));
            string containerName = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptr));

            // The provider parameters name the key container recorded on the certificate, so the
            // returned provider works with that stored key.
            CspParameters parameters = new CspParameters(providerType, providerName, containerName);

            // The names were already copied into managed strings, so the native buffer can be
            // freed before the provider is created.
            Marshal.FreeHGlobal(ptr);

            return new RSACryptoServiceProvider(parameters);
        }

        /// <summary>
        /// Removes a certificate from a store.
        /// </summary>
        public static void RemoveCertificate(
            StoreLocation storeLocation,
            StoreName storeName,
            X509Certificate2 certificate)
        {
            X509Store store = new X509Store(storeName, storeLocation);

            // Removal needs a read-write open; the finally block closes the store even if Remove
            // throws.
            store.Open(OpenFlags.ReadWrite);

            try
            {
                store.Remove(certificate);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Verifies a certificate.
        /// </summary>
        public static bool TryVerify(X509Certificate2 certificate)
        {
            // The result stays false unless a build succeeds or the final Verify call passes; any
            // exception also ends in false through the catch.
            bool verified = false;
            string error;
            try
            {
                X509Chain chain = new X509Chain();
                chain.ChainPolicy = new X509ChainPolicy();
                // ExcludeRoot checks revocation on every chain element except the root.
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                // Offline mode uses only locally cached revocation data, so this first attempt
                // needs no network access.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;

                if (!chain.Build(certificate))
                {
                    chain.ChainPolicy = new X509ChainPolicy();
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                    // The second attempt allows revocation data to be fetched online.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;

                    if (!chain.Build(certificate))
                    {
                        verified = false;



                        // Walks every status of every element. A hard failure on any element ends
                        // the method at once, while missing issuer or revocation data triggers
                        // downloads that may let the final Verify call pass.
                        foreach (X509ChainElement element in chain.ChainElements)
                        {
                            foreach (X509ChainStatus status in element.ChainElementStatus)
                            {
                                if (status.Status != X509ChainStatusFlags.NoError)
                                {

                                    X509ChainStatusFlags failureFlags = X509ChainStatusFlags.NotTimeValid |
                                                                            X509ChainStatusFlags.NotTimeNested |
                                                                            X509ChainStatusFlags.Revoked |
                                                                            X509ChainStatusFlags.NotSignatureValid |
                                                                            X509ChainStatusFlags.NotValidForUsage |
                                                                            X509ChainStatusFlags.UntrustedRoot |
                                                                            X509ChainStatusFlags.InvalidExtension |
                                                                            X509ChainStatusFlags.InvalidPolicyConstraints |
                                                                            X509ChainStatusFlags.InvalidBasicConstraints |
                                                                            X509ChainStatusFlags.InvalidNameConstraints |
                                                                            X509ChainStatusFlags.HasNotSupportedNameConstraint |
                                                                            X509ChainStatusFlags.HasNotDefinedNameConstraint |
                                                                            X509ChainStatusFlags.HasNotPermittedNameConstraint |
                                                                            X509ChainStatusFlags.HasExcludedNameConstraint |
                                                                            X509ChainStatusFlags.CtlNotTimeValid |
                                                                            X509ChainStatusFlags.CtlNotSignatureValid |
                                                                            X509ChainStatusFlags.CtlNotValidForUsage |
                                                                            X509ChainStatusFlags.NoIssuanceChainPolicy;


                                    // Downloading cannot repair these failures, so the method
                                    // returns false at once; for example, NotTimeValid combined
                                    // with PartialChain returns here before any download starts.
                                    if ((status.Status & failureFlags) != 0)
                                        return verified;


                                    X509ChainStatusFlags missingIssuerFlags = X509ChainStatusFlags.RevocationStatusUnknown |
                                                            X509ChainStatusFlags.Cyclic |
                                                            X509ChainStatusFlags.PartialChain;

                                    // RevocationStatusUnknown is in both this mask and the CRL
                                    // mask below, so that status triggers both the issuer
                                    // certificate downloads and the CRL downloads.
                                    if ((status.Status & missingIssuerFlags) != 0)
                                    {
                                        // Issuer certificates named by this element's authority
                                        // information access URLs are downloaded and imported one
                                        // by one; a failure on one URL is swallowed and the loop
                                        // moves on.
                                        string[] arrAuthorityInfoAccessPointStrings = GetAuthorityInfoAccessPoints(element.Certificate);


                                        foreach (string tempUrl in arrAuthorityInfoAccessPointStrings)
                                        {
                                            try
                                            {
                                                string downloadedFilePath = SaveFileFromUrl(tempUrl); // Will download to app's local user data 

                                                // Store the certificate
                                                InstallCertificate(downloadedFilePath);

                                                // Delete downloaded file
                                                File.Delete(downloadedFilePath);
                                            }
                                            catch
                                            { }
                                        }
                                    }

                                    X509ChainStatusFlags missingCrlFlags = X509ChainStatusFlags.RevocationStatusUnknown |
                                                                                X509ChainStatusFlags.OfflineRevocation;

                                    if ((status.Status & missingCrlFlags) != 0)
                                    {
                                        // CRL files take the same import call as certificates,
                                        // since the import source names only a file.
                                        foreach (String tempUrl in GetCrlDistPoints(element.Certificate))
                                        {
                                            try
                                            {
                                                string downloadedFilePath = SaveFileFromUrl(tempUrl);
                                                InstallCertificate(downloadedFilePath);
                                                File.Delete(downloadedFilePath);
                                            }
                                            catch
                                            { }
                                        }
                                    }

                                } // if (status.Status != X509ChainStatus.NoError)

                            }
                        }


                        // Once the downloads are done, a fresh Verify call decides the result, and
                        // its error text is discarded here.
                        verified = Verify(certificate, out error);
                    }
                    else
                        verified = true; // Built successfully the second time
                }
                else
                    verified = true; // Built successfully the first time
            }
            catch
            {
                verified = false;
            }




            return verified;
        }


        /// <summary>
        /// Verifies a certificate.
        /// </summary>
        public static bool Verify(X509Certificate2 certificate, out string error)
        {
            error = String.Empty;
            StringBuilder builder = new StringBuilder();
            // Starts true and turns false only when both builds fail or an exception is thrown, so
            // success on either build leaves error empty.
            bool verified = true;

            try
            {
                X509Chain chain = new X509Chain();

                chain.ChainPolicy = new X509ChainPolicy();
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;

                if (!chain.Build(certificate))
                {
                    chain.ChainPolicy = new X509ChainPolicy();
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;

                    if (!chain.Build(certificate))
                    {
                        verified = false;

                        // Each status of each element adds one line to error, while element
                        // information goes to trace output instead.
                        foreach (X509ChainElement element in chain.ChainElements)
                        {
                            if (!String.IsNullOrEmpty(element.Information))
                            {
                                Trace.WriteLine(element.Information);
                            }

                            foreach (X509ChainStatus status in element.ChainElementStatus)
                            {
                                builder.AppendLine(status.StatusInformation);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception is reported through error and a false result rather than thrown to
                // the caller.
                verified = false;
                builder.AppendLine(exception.Message);
            }

            error = builder.ToString();
            return verified;
        }


        /// <summary>
        /// Installs the CRL Distribution Urls found in a certificate chain.
        /// </summary>
        public static bool InstallCrls(X509Certificate2 certificate)
        {
            // Starts true and turns false on any failed download or import; a chain whose elements
            // carry no distribution point URLs returns true.
            bool verified = true;

            X509Chain chain = new X509Chain();
            chain.ChainPolicy = new X509ChainPolicy();
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;

            // The build result is ignored; only the elements found are used, so even a chain that
            // fails validation still gets its known elements' CRLs installed.
            chain.Build(certificate);

            foreach (X509ChainElement element in chain.ChainElements)
            {
                foreach (string url in GetCrlDistPoints(element.Certificate))
                {
                    // Reset for every URL, so a failed download leaves the path empty.
                    string path = String.Empty;

                    try
                    {
                        path = SaveFileFromUrl(url);

                        if (!InstallCertificate(path))
                        {
                            verified = false;
                        }
                    }
                    catch
                    {
                        verified = false;
                    }

                    // Deletion has its own try block so it still runs after a failed import; with
                    // an empty path File.Delete throws ArgumentException, which is swallowed.
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    { }
                }
            }

            return verified;
        }


        /// <summary>
        /// Installs the CA certificates that issued the CA that issued the certificate.
        /// </summary>
        public static bool InstallCaCertificates(X509Certificate2 certificate)
        {
            // Follows the same flow as InstallCrls, but downloads the issuer certificates named by
            // each element's authority information access URLs; any failure turns the result false
            // while the loops carry on.
            bool verified = true;

            X509Chain chain = new X509Chain();
            chain.ChainPolicy = new X509ChainPolicy();
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;

            chain.Build(certificate);

            foreach (X509ChainElement element in chain.ChainElements)
            {
                foreach (string url in GetAuthorityInfoAccessPoints(element.Certificate))
                {
                    string path = String.Empty;

                    try
                    {
                        path = SaveFileFromUrl(url);

                        if (!InstallCertificate(path))
                        {
                            verified = false;
                        }
                    }
                    catch
                    {
                        verified = false;
                    }

                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    { }
                }
            }

            return verified;
        }




        /// <summary>
        /// Gets the CRL distribution points for the certificate.
        /// </summary>
        private static string[] GetCrlDistPoints(X509Certificate2 certificate)
        {
            // This OID is the CRL distribution points extension, and a certificate without it
            // yields an empty array.
            X509Extension extension = certificate.Extensions["2.5.29.31"];

            if (extension == null)
            {
                return new string[0];
            }

            var urls = new List<string>();

            try
            {
                // Format(true) renders the extension as multi-line text, and each line reading
                // URL= followed by a location contributes that location with its four-character
                // prefix removed; no scheme is filtered out.
                string description = new AsnEncodedData(extension.Oid, extension.RawData).Format(true);
                // Splitting on line feed alone leaves carriage returns in place, and Trim removes
                // them before the prefix test.
                string[] lines = description.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    string item = line.Trim();

                    if (item.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                    {
                        urls.Add(line.Trim().Substring(4));
                    }
                }
            }
            catch
            { }

            // Returns whatever URLs were collected before any formatting error, possibly none, so
            // parsing never throws to the caller.
            return urls.ToArray();
        }

        /// <summary>
        /// Gets the authority info access points for the certificate.
        /// </summary>
        private static string[] GetAuthorityInfoAccessPoints(X509Certificate2 certificate)
        {
            // This OID is the authority information access extension; parsing matches
            // GetCrlDistPoints, so every URL= line of the extension text is returned, whatever
            // access method it belongs to.
            X509Extension extension = certificate.Extensions["1.3.6.1.5.5.7.1.1"];

            if (extension == null)
            {
                return new string[0];
            }

            var urls = new List<string>();

            try
            {
                string description = new AsnEncodedData(extension.Oid, extension.RawData).Format(true);
                string[] lines = description.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    string item = line.Trim();

                    if (item.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                    {
                        urls.Add(line.Trim().Substring(4));
                    }
                }
            }
            catch
            { }

            return urls.ToArray();
        }

        /// <summary>
        /// Save the file from a url to a local file.
        /// </summary>
        private static string SaveFileFromUrl(string url)
        {
            // An invalid URL throws UriFormatException here, and the callers catch it separately
            // for each URL.
            Uri uri = new Uri(url);
            // This is the static WebRequest.Create, so the request type follows the URL scheme.
            WebRequest request = HttpWebRequest.Create(uri);

            using (WebResponse response = request.GetResponse())
            {
                // The file is named after the last path segment: a path of /pki/ca.crl has the
                // segments /, pki/ and ca.crl, so the file becomes ca.crl in the user's local
                // application data folder.
                int index = uri.Segments.Length - 1;
                string filename = uri.Segments[index];
                string filepath = Path.Combine(System.Windows.Forms.Application.LocalUserAppDataPath, filename);

                // FileMode.Create overwrites any existing file, so two URLs that end in the same
                // name reuse one path in turn.
                using (FileStream output = new FileStream(filepath, FileMode.Create, FileAccess.Write))
                {
                    Relay(response.GetResponseStream(), output);
                }

                return filepath;
            }
        }

        /// <summary>
        /// Writes the content of the input stream to the output stream.
        /// </summary>
        private static void Relay(Stream input, Stream output)
        {
            // Copies in 1024-byte chunks until Read returns 0, which marks the end of the stream;
            // both streams are closed here, so the caller's using block only disposes a stream
            // that is already closed.
            byte[] buffer = new byte[1024];

            while (true)
            {
                int count = input.Read(buffer, 0, buffer.Length);

                if (count == 0)
                {
                    break;
                }

                output.Write(buffer, 0, count);
            }

            output.Flush();

            input.Close();
            output.Close();
        }

        /// <summary>
        /// Installs the certificate in the specified file.
        /// </summary>
        private static bool InstallCertificate(string filePath)
        {
            CRYPTUI_WIZ_IMPORT_SRC_INFO importSource = new CRYPTUI_WIZ_IMPORT_SRC_INFO();

            // dwSize must hold the structure's own marshalled size before the import call.
            importSource.dwSize = Marshal.SizeOf(importSource);
            importSource.dwSubjectChoice = CRYPTUI_WIZ_IMPORT_SUBJECT_FILE;
            importSource.pwszFileName = filePath;
            importSource.pwszPassword = null;
            importSource.dwFlags = 3;

            // A downloaded file is not trusted: it goes to the intermediate CA store, never to the root store
            X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            // The store is opened read-write so its handle can receive the import, and it stays
            // open until the import call has returned.
            store.Open(OpenFlags.ReadWrite);

            try
            {
                // Returns the import result, so a file the API cannot import yields false rather
                // than an exception.
                return CryptUI.CryptUIWizImport(
                    CRYPTUI_WIZ_NO_UI | CRYPTUI_WIZ_IMPORT_NO_CHANGE_DEST_STORE,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    ref importSource,
                    store.StoreHandle);
            }
            finally
            {
                store.Close();
            }
        }
    }
}
