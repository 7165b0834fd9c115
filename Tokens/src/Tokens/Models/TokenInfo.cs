using Common.Models;
using System.Security.Cryptography.X509Certificates;
using Tokens.Implementations;

namespace Tokens.Models;

/// <summary>
/// What the app knows of one card: the token, its serial number, its certificates per PIN type,
/// their statuses from the server (keyed by lower-case thumbprint) and the holder's name to show.
/// </summary>
public class TokenInfo
{
    public IToken Token { get; set; } = null!;

    public string TokenSerialNumber { get; set; } = string.Empty;

    public Dictionary<PinType, List<X509Certificate2>>? Certificates { get; set; }

    public Dictionary<string, CertificateStatus>? CertificateStatuses { get; set; }

    public string PersonDisplayName { get; set; } = string.Empty;
}
