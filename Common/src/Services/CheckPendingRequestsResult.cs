namespace Common.Services;

/// <summary>
/// Outcome of a pending-request check; with MissingCredential it names the credential ids the
/// server has no registration for (an empty list when none were named).
/// </summary>
public class CheckPendingRequestsResult
{
    public AuthenticationSessionResult Result { get; }

    public List<string> MissingCredentialIds { get; }

    public CheckPendingRequestsResult(AuthenticationSessionResult result, List<string>? missingCredentialIds = null)
    {
        Result = result;
        MissingCredentialIds = missingCredentialIds ?? new List<string>();
    }
}
