/*
 * Checks CertificateFunctions and CertificateVerificator against the CurrentUser stores, with the
 * TrustedCa fixture keeping the test CA trusted and its CRL in place for the whole class. Tests
 * that put certificates in the My store remove them in finally blocks, so a failed assertion
 * leaves nothing behind for later tests.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace RALNONO.Common.Cryptography.Tests
{
    public class CertificateTests : IClassFixture<TrustedCa>
    {
        [Fact]
        public void GetCertificateFindsACertificateUntilItIsRemoved()
        {
            X509Certificate2 leaf = TestData.Leaf;
            AddToMyStore(leaf);

            try
            {
                // The reference pins the leaf by thumbprint, so it still names this one
                // certificate after the leaf is removed.
                CertificateReference reference = new CertificateReference(
                    StoreLocation.CurrentUser, StoreName.My, X509FindType.FindByThumbprint, leaf.Thumbprint);

                Assert.Equal(leaf, CertificateFunctions.GetCertificate(StoreName.My, StoreLocation.CurrentUser, "RALNONO Test Leaf"));
                Assert.Equal(leaf, CertificateFunctions.GetCertificate(reference));
                Assert.Equal(leaf, Assert.Single(CertificateFunctions.GetCertificates(StoreName.My, StoreLocation.CurrentUser, new[] { "RALNONO Test Leaf" })));

                // The finally block removes the leaf again after this, so the passing path
                // requires RemoveCertificate to accept a certificate that is no longer in the
                // store.
                CertificateFunctions.RemoveCertificate(StoreLocation.CurrentUser, StoreName.My, leaf);

                Assert.Equal(
                    "Cannot find the requested certificate.",
                    Assert.Throws<ApplicationException>(() => CertificateFunctions.GetCertificate(reference)).Message);
            }
            finally
            {
                CertificateFunctions.RemoveCertificate(StoreLocation.CurrentUser, StoreName.My, leaf);
            }
        }

        [Fact]
        public void GetCertificateRefusesMoreThanOneMatch()
        {
            // The search string below is expected to match both certificates, so GetCertificate
            // must refuse rather than pick one of them.
            AddToMyStore(TestData.Leaf);
            AddToMyStore(TestData.Revoked);

            try
            {
                Assert.Equal(
                    "More than one certificate match was found. Refine your search criteria.",
                    Assert.Throws<ApplicationException>(() => CertificateFunctions.GetCertificate(StoreName.My, StoreLocation.CurrentUser, "RALNONO Test")).Message);
            }
            finally
            {
                CertificateFunctions.RemoveCertificate(StoreLocation.CurrentUser, StoreName.My, TestData.Leaf);
                CertificateFunctions.RemoveCertificate(StoreLocation.CurrentUser, StoreName.My, TestData.Revoked);
            }
        }

        [Fact]
        public void VerifyAcceptsACertificateOfATrustedCaAndRefusesARevokedOne()
        {
            string error;

            // The error text is passed as the assertion message, so a failed chain check shows why
            // Verify refused the leaf.
            Assert.True(CertificateFunctions.Verify(TestData.Leaf, out error), error);
            Assert.True(CertificateFunctions.TryVerify(TestData.Leaf));

            // The revoked certificate is listed in the CRL the fixture installs, and Verify must
            // say so in its error text.
            Assert.False(CertificateFunctions.Verify(TestData.Revoked, out error));
            Assert.Contains("revoked", error, StringComparison.OrdinalIgnoreCase);
            Assert.False(CertificateFunctions.TryVerify(TestData.Revoked));
        }

        [Fact]
        public void InstallCrlsAndCaCertificatesSucceedWhenTheChainNamesNoUrl()
        {
            Assert.True(CertificateFunctions.InstallCrls(TestData.Leaf));
            Assert.True(CertificateFunctions.InstallCaCertificates(TestData.Leaf));
        }

        [Fact]
        public void CertCaIsMatchedOnlyForTheIssuingCa()
        {
            Assert.True(CertificateVerificator.CertCaIsMatched(TestData.Leaf, TestData.Ca));
            Assert.False(CertificateVerificator.CertCaIsMatched(TestData.Leaf, TestData.Revoked));
        }

        [Fact]
        public void CreateRSACryptoServiceProviderOpensTheKeyContainerOfTheCertificate()
        {
            X509Certificate2 leaf = TestData.Leaf;
            // The container named by the leaf's thumbprint is emptied first so that it holds
            // exactly the private key imported below; provider type 1 and the provider name are
            // used as they stand.
            CspParameters container = new CspParameters(1, "Microsoft Enhanced Cryptographic Provider v1.0", leaf.Thumbprint);
            DeleteKeyContainer(container);

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(container))
            {
                rsa.ImportParameters(((RSA)leaf.PrivateKey).ExportParameters(true));
                // Without persisting, the key would be deleted when this provider is disposed,
                // leaving the container empty for the rest of the test.
                rsa.PersistKeyInCsp = true;
            }

            try
            {
                byte[] encrypted = ((RSACryptoServiceProvider)leaf.PublicKey.Key).Encrypt(new byte[] { 1, 2, 3 }, false);

                // Matching public keys and a successful decrypt show that the returned provider
                // holds the leaf's private key, not a freshly generated one.
                using (RSACryptoServiceProvider rsa = CertificateFunctions.CreateRSACryptoServiceProvider(leaf))
                {
                    Assert.Equal(leaf.PublicKey.Key.ToXmlString(false), rsa.ToXmlString(false));
                    Assert.Equal(new byte[] { 1, 2, 3 }, rsa.Decrypt(encrypted, false));
                }
            }
            finally
            {
                DeleteKeyContainer(container);
            }
        }

        private static void AddToMyStore(X509Certificate2 certificate)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
        }

        /// <summary>
        /// Opening the container creates it if absent, and Clear with PersistKeyInCsp false deletes
        /// it, so this works whether or not the container exists.
        /// </summary>
        private static void DeleteKeyContainer(CspParameters container)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(container))
            {
                rsa.PersistKeyInCsp = false;
                rsa.Clear();
            }
        }
    }
}
