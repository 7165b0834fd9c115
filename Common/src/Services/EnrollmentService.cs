/*
 * Validates a person's activation code with the enrollment API and activates a certificate by
 * sending a FIDO2 public key credential built from it. The two methods share state through a
 * field. ValidateActivationCodeAsync stores the credential creation options from a successful
 * reply, and ActivateCertificateAsync calls it first and then reads that field, so validation must
 * succeed before activation can proceed. Server failures are mapped from the HTTP status and, for
 * bad requests, the API sub-status onto the service's result enums.
 */
using Common.Api;
using Common.Helpers;
using Common.Models.Api;
using Common.Models.Fido2;
using Fido2NetLib;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Common.Services
{
    /// <summary>
    /// This class provides methods for certificates
    /// including new certificate activation, enrollment of existing certificates and so on.
    /// </summary>
    public class EnrollmentService : IEnrollmentService
    {
        private readonly IPreferencesService preferencesService;
        private readonly IHttpClientHelper httpClientHelper;
        private readonly ILogger logger;
        /// <summary>
        /// Only overwritten when validation succeeds, so after a failed validation it still holds
        /// the previous options. This is why ActivateCertificateAsync also checks the returned
        /// result code.
        /// </summary>
        private CredentialCreateOptions? credentialCreateOptions;

        public EnrollmentService(IHttpClientHelper httpClientHelper, IPreferencesService preferencesService, ILogger logger)
        {
            this.httpClientHelper = httpClientHelper;
            this.preferencesService = preferencesService;
            this.logger = logger;
        }

        /// <summary>
        /// Creates a new ApiEnrollment for each call. The activation code may be null, and
        /// ActivateCertificateAsync relies on this when it validates by person identifier alone.
        /// </summary>
        public async Task<EnrollmentSessionResult> ValidateActivationCodeAsync(string personId, string? activationCode, CancellationToken cancellationToken)
        {
            logger.LogDebug("Validating activation code");
            ApiEnrollment apiEnrollment = new ApiEnrollment(httpClientHelper, logger);
            ApiResult result = await apiEnrollment.ValidateActivationCodeAsync(personId, activationCode, cancellationToken);
            if (result.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
            {
                // Bad requests are classified by sub-status. For example, ActivationCodeHasExpired
                // becomes WrongActivationCode and MaxNumberOfAttemptsUsed becomes MaximumAttempts.
                // A 404 is also treated as a wrong activation code, and a 429 as maximum attempts.
                switch (result.ApiStatus.HttpStatusCode)
                {
                    case HttpStatusCode.BadRequest:
                        logger.LogDebug("Bad request on server");
                        switch (result.ApiStatus.SubStatusCode)
                        {
                            case ApiStatus.ApiSubStatusCode.RequestMissingActivationCode:
                            case ApiStatus.ApiSubStatusCode.NoActivationCodeForPersonId:
                            case ApiStatus.ApiSubStatusCode.ActivationCodeHasBeenConsumed:
                            case ApiStatus.ApiSubStatusCode.ActivationCodeHasExpired:
                            case ApiStatus.ApiSubStatusCode.WrongActivationCode:
                                logger.LogDebug("--> Wrong Activation Code");
                                return EnrollmentSessionResult.WrongActivationCode;
                            case ApiStatus.ApiSubStatusCode.RequestMissingPersonIdentifier:
                            case ApiStatus.ApiSubStatusCode.WrongPersonId:
                                logger.LogDebug("--> Wrong Person ID");
                                return EnrollmentSessionResult.WrongPersonId;
                            case ApiStatus.ApiSubStatusCode.MaxNumberOfAttemptsUsed:
                                logger.LogDebug("--> Maximum number of PersonID attempts used");
                                return EnrollmentSessionResult.MaximumAttempts;
                            default:
                                // Any bad-request sub-status not listed above becomes
                                // BadParameters rather than an error.
                                return EnrollmentSessionResult.BadParameters;
                        }
                    case HttpStatusCode.NotFound:
                        logger.LogDebug("Not Found on server");
                        return EnrollmentSessionResult.WrongActivationCode;
                    case HttpStatusCode.TooManyRequests:
                        logger.LogDebug("Too many requests on server");
                        return EnrollmentSessionResult.MaximumAttempts;
                    case HttpStatusCode.InternalServerError:
                        logger.LogDebug("Internal server error");
                        return EnrollmentSessionResult.ErrorOccurred;
                    // Every other HTTP status, including a failure that carries a success HTTP
                    // code, is reported as ErrorOccurred.
                    default:
                        logger.LogDebug("Unhandled server error: {error}", result.ApiStatus.HttpStatusCode);
                        return EnrollmentSessionResult.ErrorOccurred;
                }
            }
            // The "as" cast stores null when the value object has another type, yet SessionExists
            // is still returned. Callers therefore need to check the options before using them.
            credentialCreateOptions = result.ValueObject as CredentialCreateOptions;
            logger.LogDebug("Validation complete, returning EnrollmentSessionResult.SessionExists");
            return EnrollmentSessionResult.SessionExists;
        }

        /// <summary>
        /// Returns BadParameters only for a null certificate. Every other failure, whether in
        /// validation, a missing options object or the activation call, collapses into
        /// ActivationFailed.
        /// </summary>
        public async Task<EnrollmentRegisterResult> ActivateCertificateAsync(X509Certificate2 certificate, ISignatureHelper signatureHelper, CancellationToken cancellationToken)
        {
            if (certificate == null)
            {
                return EnrollmentRegisterResult.BadParameters;
            }

            bool activationSucceeded = true;
            logger.LogDebug("Validating activation code for new certificate");
            // The null-forgiving operator only silences the compiler, so a certificate with no
            // person identifier passes null on to validation.
            string? personId = CertificateHelper.GetPersonIdentifier(certificate);
            // Activation code does not seem to be necessary when activating a new certificate --> null
            var result = await ValidateActivationCodeAsync(personId!, null, cancellationToken);

            if (result == EnrollmentSessionResult.SessionExists && credentialCreateOptions!=null)
            {
                logger.LogDebug("Activating new certificate");
                var api = new ApiEnrollment(httpClientHelper, logger);
                // Builds the credential from the options stored by validation, the signature
                // helper, the API base URI and the certificate.
                PublicKeyCredentialCreate pkcc = await Fido2Helper.CreatePublicKeyCredentialAsync(credentialCreateOptions, signatureHelper, api.GetBaseUri(), certificate);
                ApiResult apiResult = await api.ActivateCertificateAsync(pkcc, cancellationToken);
                if (apiResult.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
                {
                    // These cases only log the status. Each of them leads to the same
                    // ActivationFailed result.
                    switch (apiResult.ApiStatus.HttpStatusCode)
                    {
                        case HttpStatusCode.BadRequest:
                            logger.LogDebug("Bad request on server");
                            break;
                        case HttpStatusCode.Unauthorized:
                            logger.LogDebug("Unauthorized on server");
                            break;
                        case HttpStatusCode.InternalServerError:
                            logger.LogDebug("Internal server error");
                            break;
                        default:
                            logger.LogDebug("Unhandled server error: {error}", apiResult.ApiStatus.HttpStatusCode);
                            break;
                    }
                    activationSucceeded = false;
                }
            }
            else
            {
                // Reached when validation gave any result other than SessionExists or left no
                // options stored.
                activationSucceeded = false;
            }
            logger.LogDebug("Certificate activated, returning {value}", activationSucceeded.ToString());
            return activationSucceeded ? EnrollmentRegisterResult.ActivationSuccessful : EnrollmentRegisterResult.ActivationFailed;
        }
    }
}
