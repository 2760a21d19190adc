using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALNONO.Common.Cryptography.Tests
{
    /// <summary>
    /// The test certificates: a CA, a leaf certificate it issued (with its private key) and a revoked one listed in its CRL.
    /// </summary>
    internal static class TestData
    {
        public static X509Certificate2 Ca
        {
            // Each getter loads a fresh instance. X509Certificate equality compares issuer and
            // serial number, so separate instances still compare equal.
            get { return new X509Certificate2(PathOf("ca.cer")); }
        }

        public static X509Certificate2 Leaf
        {
            // Exportable lets the tests read the private key out for the key container.
            get { return new X509Certificate2(PathOf("leaf.pfx"), "test", X509KeyStorageFlags.Exportable); }
        }

        public static X509Certificate2 Revoked
        {
            get { return new X509Certificate2(PathOf("revoked.cer")); }
        }

        public static string PathOf(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
        }
    }

    /// <summary>
    /// Puts the test CA in the CurrentUser Root store and its CRL in that store's folder, and takes both out again.
    /// </summary>
    public sealed class TrustedCa : IDisposable
    {
        /// <summary>
        /// The CRL goes into the folder the CurrentUser Root store reads, so revocation can be
        /// checked without a network fetch.
        /// </summary>
        private readonly string crlPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "certs", "Trust", "RALNONO-Test-CA.crl");

        public TrustedCa()
        {
            Change(store => store.Add(TestData.Ca));
            // Overwriting lets setup succeed when an aborted run left the file behind.
            File.Copy(TestData.PathOf("ca.crl"), crlPath, true);
        }

        public void Dispose()
        {
            // Teardown undoes setup in reverse order.
            File.Delete(crlPath);
            Change(store => store.Remove(TestData.Ca));
        }

        private static void Change(Action<X509Store> change)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            change(store);
            store.Close();
        }
    }
}
