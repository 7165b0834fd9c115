/*
 * Outcomes of an authentication session, covering session state, credential and revocation
 * problems, cancellation and biometric lockout.
 */
namespace Common.Services;

public enum AuthenticationSessionResult
{
    SessionExists,
    SessionCompleted,
    NoSessionExists,
    RevokedCredential,
    UnknownRevocationStatus,
    MissingCredential,
    CredentialConflict,
    BadParameters,
    ErrorOccurred,
    CompleteFailed,
    ActionCancelled,
    BiometricsLockout
};
