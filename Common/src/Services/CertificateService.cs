/*
 * Asks the server for the revocation status of a list of certificates through
 * ApiCertificateStatus. It returns the answer as a dictionary of CertificateStatus values keyed by
 * string.
 */
using Common.Api;
using Common.Helpers;
using Common.Models;
using Common.Models.Api;

using Microsoft.Extensions.Logging;

using System.Security.Cryptography.X509Certificates;

namespace Common.Services
{
    public class CertificateService : ICertificateService
    {
        private readonly IHttpClientHelper httpClientHelper;
        private readonly ILogger logger;

        public CertificateService(IHttpClientHelper httpClientHelper, ILogger logger)
        {
            this.httpClientHelper = httpClientHelper;
            this.logger = logger;
        }

        /// <summary>
        /// Check revocation status for a list of certificates
        /// </summary>
        /// <param name="x509Certificates">List of certificates to check status for</param>
        /// <returns>Dictionary containing status for certificates</returns>
        public async Task<Dictionary<string, CertificateStatus>> CheckRevocationStatusAsync(List<X509Certificate2> x509Certificates)
        {
            logger.LogDebug("Checking certificate's revocation status");

            var api = new ApiCertificateStatus(httpClientHelper, logger);

            ApiResult serverResult = await api.CheckRevocationStatusAsync(x509Certificates);

            if (serverResult.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
            {
                logger.LogDebug("Failed call to server");
                // A failed call gives an empty dictionary, the same as a successful reply with no
                // entries, so callers cannot tell a server failure from an empty result.
                return new Dictionary<string, CertificateStatus>();
            }

            logger.LogDebug("Successful call to backend on {url}", ApiHandler.LastUsedServerUrl);
            // A reply value of any other type also becomes an empty dictionary, so this method
            // never returns null.
            return serverResult.ValueObject as Dictionary<string, CertificateStatus> ?? new Dictionary<string, CertificateStatus>();
        }
    }
}
