/*
 * Runs CertUtilFunctions.Revoke through the certutil executable found first on PATH and checks
 * CertificateVerificator.VerifyRevocation before and after, with the TrustedCa fixture providing
 * the CA and its CRL.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace RALNONO.Common.Cryptography.Tests
{
    public class RevocationTests : IClassFixture<TrustedCa>
    {
        /// <summary>
        /// A file in the user profile that the revocation test reads back and strips of its own
        /// entry, so later runs see the leaf unrevoked.
        /// </summary>
        private static readonly string RevocationList = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".certutil-revocations");

        static RevocationTests()
        {
            // The certutil stand-in lies beside the test assembly.
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        [Fact]
        public void RevokeMakesVerifyRevocationReportRevoked()
        {
            X509Certificate2 leaf = TestData.Leaf;
            string output;

            Assert.Equal(X509ChainStatusFlags.NoError, CertificateVerificator.VerifyRevocation(leaf));
            Assert.Equal(X509ChainStatusFlags.NoError, CertificateVerificator.VerifyRevocation(TestData.Ca)); // a chain of one

            CertUtilFunctions.Revoke("localhost", "RALNONO Test CA", leaf.SerialNumber, RevocationReason.KeyCompromise, out output);

            try
            {
                Assert.Contains(leaf.SerialNumber, output);
                Assert.Contains(@"localhost\RALNONO Test CA", output);
                Assert.Equal(X509ChainStatusFlags.Revoked, CertificateVerificator.VerifyRevocation(leaf));
            }
            finally
            {
                // The line removed is the leaf's serial followed by 1, the KeyCompromise code
                // passed to Revoke above.
                File.WriteAllLines(RevocationList, File.ReadAllLines(RevocationList).Where(line => line != leaf.SerialNumber + " 1"));
            }
        }

        [Fact]
        public void RevokeThrowsCertUtilExceptionWithTheCommandWhenCertutilFails()
        {
            string output;

            CertUtilException exception = Assert.Throws<CertUtilException>(
                () => CertUtilFunctions.Revoke("localhost", "RALNONO Test CA", "not hex", out output));

            // With no reason given, the command carries no reason argument, and the config string
            // joins the machine and CA name with a backslash.
            Assert.Equal("-revoke -config \"localhost\\RALNONO Test CA\" \"not hex\"", exception.Command);
            // The exception message carries certutil's own error text.
            Assert.Contains("not hexadecimal", exception.Message);
        }
    }
}
