using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Common.Helpers;

namespace Common.Services;

/// <summary>
/// Provides methods for managing device enrollment processes, including activation code validation and device
/// registration
/// </summary>
/// <remarks>The <see cref="IEnrollmentService"/> interface defines methods for interacting with the device
/// enrollment system. It includes functionality for validating activation codes, registering devices with public keys,
/// and activating certificates. These methods are typically used in scenarios where devices need to be securely enrolled
/// or authenticated within a system.</remarks>
public interface IEnrollmentService
{
    /// <summary>
    /// Initiates device enrollment by validating a time-based, one-time activation code and retrieving authentication session parameters
    /// </summary>
    /// <remarks>This method is used at the start of the enrollment process to ensure that the provided
    /// activation code is valid and to obtain the necessary parameters for subsequent authentication
    /// steps</remarks>
    /// <param name="personId">The unique identifier for the person requesting enrollment. This parameter is deprecated and may be empty
    /// for new-style enrollments.</param>
    /// <param name="activationCode">The activation code provided by the organization for this step. This value is longer-lived but may expire.
    /// If null or empty, the method will return null.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> to monitor for cancellation requests. Used to cancel the operation before it completes.</param>
    /// <returns>An <see cref="EnrollmentSessionResult"/> instance containing the parameters for subsequent
    /// authentication steps, or null if enrollment cannot be initiated or if the activation code is invalid</returns>
    Task<EnrollmentSessionResult> ValidateActivationCodeAsync(string personId, string activationCode, CancellationToken cancellationToken);

    /// <summary>
    /// Activates a device certificate for authentication or enrollment
    /// </summary>
    /// <param name="certificate">The certificate to be activated. Must be a valid <see cref="X509Certificate2"/> instance.</param>
    /// <param name="signatureHelper">An object that provides methods for signing operations, such as generating authentication responses.</param>
    /// <param name="cancellationToken">A token that can be used to cancel the asynchronous operation.</param>
    /// <returns>An <see cref="EnrollmentRegisterResult"/> containing the activation result, including the credential ID and signature count, or
    /// <see langword="null"/> if activation fails.</returns>
    Task<EnrollmentRegisterResult> ActivateCertificateAsync(X509Certificate2 certificate, ISignatureHelper signatureHelper, CancellationToken cancellationToken);
}
