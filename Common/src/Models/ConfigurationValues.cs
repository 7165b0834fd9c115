namespace Common.Models
{
    /// <summary>
    /// Holds configuration values to be received from a FIDO Server. A server should be able to override the default values of a client,
    /// and this is the definition of such a configuration override
    /// </summary>
    public class ConfigurationValues
    {
        /// <summary>
        /// Unix timestamp saying how old this file is. Used in the Renew workflow.
        /// </summary>
        public long CreatedTime { get; set; }

        /// <summary>
        /// List with Issuer Orgs for certificates which are trusted.
        /// </summary>
        public List<string>? Trusted { get; set; }

        /// <summary>
        /// Patient minimum pin length.
        /// </summary>
        public ushort MinPinLength { get; set; }

        /// <summary>
        /// Patient maximum pin length.
        /// </summary>
        public ushort MaxPinLength { get; set; }

        /// <summary>
        /// When should client start notifying user of nearly expired certificates?
        /// </summary>
        public string? CertExpirationNotice { get; set; }

        /// <summary>
        /// If the client sets this from previous values, it signals that the server should fetch and return a new ConfigurationValue object.
        /// </summary>
        public string? ConfigurationHash { get; set; }

        /// <summary>
        /// Timespan configuration from server. This timespan determines how old configuration is allowed to get,
        /// before client requests a new configuration from the server.
        /// </summary>
        public string? ConfigurationExpirationTimespan { get; set; }
    }
}
