namespace Common.Models
{
    /// <summary>
    /// Certificate revocation status for out-of-band registration
    /// </summary>
    public abstract class RevocationStatus
    {
        /// <summary>
        /// Revocation status of the certificate
        /// </summary>
        public CredentialStatus Status { get; set; }

        /// <summary>
        /// Revocation reason of the certificate
        /// </summary>
        public RevocationReason Reason { get; set; }
    }
}
