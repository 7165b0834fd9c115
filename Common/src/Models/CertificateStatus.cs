namespace Common.Models
{
    /// <summary>
    /// Provides the current status of the associated certificate
    /// </summary>
    public class CertificateStatus
    {
        /// <summary>
        /// Revocation status of the certificate
        /// </summary>
        public RevocationStatus? RevocationStatus { get; set; }

        /// <summary>
        /// Level of assurance of the certificate
        /// </summary>
        public LevelOfAssuranceType LevelOfAssurance { get; set; }
    }
}
