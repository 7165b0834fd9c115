using Common.Models;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Common.Helpers;

/// <summary>
/// Checks the configuration JWT from the server and reads the configuration values it carries as
/// its claims.
/// </summary>
public static class JwtHelper
{
    public static ILogger? Logger { get; set; }

    /// <summary>
    /// Returns the token when its signature verifies with the key of one of the signer
    /// certificates (and it has not expired, where it says when it does); otherwise null.
    /// </summary>
    public static JwtSecurityToken? ValidateConfigJwt(string jwt, List<X509Certificate2> signerCertificates)
    {
        var parameters = new TokenValidationParameters
        {
            IssuerSigningKeys = signerCertificates.Select(certificate => new X509SecurityKey(certificate)),
            ValidateIssuer = false,
            ValidateAudience = false,
            RequireExpirationTime = false,
            ValidateIssuerSigningKey = true
        };
        try
        {
            new JwtSecurityTokenHandler().ValidateToken(jwt, parameters, out SecurityToken token);
            return token as JwtSecurityToken;
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Configuration JWT could not be validated: {message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The claims named as the ConfigurationValues properties; null when they do not fit.
    /// </summary>
    public static ConfigurationValues? GetConfigValues(JwtSecurityToken jwt)
    {
        try
        {
            return JsonSerializer.Deserialize<ConfigurationValues>(jwt.Payload.SerializeToJson(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Configuration values could not be read: {message}", ex.Message);
            return null;
        }
    }
}
