namespace RALNONO.Common.Cryptography
{
    /// <summary>
    /// The CRL reason codes that certutil -revoke takes.
    /// </summary>
    public enum RevocationReason
    {
        Unspecified = 0,
        KeyCompromise = 1,
        CACompromise = 2,
        AffiliationChanged = 3,
        Superseded = 4,
        CessationOfOperation = 5,
        CertificateHold = 6
    }
}
