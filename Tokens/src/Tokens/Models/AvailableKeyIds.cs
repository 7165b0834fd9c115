namespace Tokens.Models;

/// <summary>
/// Container of available key ids (CkaIds).
/// </summary>
public static class AvailableKeyIds
{
    /// <summary>
    /// Indicates an unspecified type of key.
    /// </summary>
    public const string Unspecified = null!;

    /// <summary>
    /// The certificate identified by "Identification".
    /// </summary>
    public const string AuthenticationKey1 = "Identification";

    /// <summary>
    /// The certificate identified by "IdentificationB".
    /// </summary>
    public const string AuthenticationKey2 = "IdentificationB";

    /// <summary>
    /// The certificate identified by "IdentificationC".
    /// </summary>
    public const string AuthenticationKey3 = "IdentificationC";

    /// <summary>
    /// The certificate identified by "ADD_Identification".
    /// </summary>
    public const string AuthenticationExtraKey = "ADD_Identification";

    /// <summary>
    /// The certificate identified by "Signature".
    /// </summary>
    public const string SignatureKey1 = "Signature";

    /// <summary>
    /// The certificate identified by "SignatureB".
    /// </summary>
    public const string SignatureKey2 = "SignatureB";

    /// <summary>
    /// The certificate identified by "SignatureC".
    /// </summary>
    public const string SignatureKey3 = "SignatureC";

    /// <summary>
    /// The certificate identified by "ADD_Signature".
    /// </summary>
    public const string SignatureExtraKey = "ADD_Signature";
}
