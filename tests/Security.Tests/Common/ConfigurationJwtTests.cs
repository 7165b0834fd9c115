/*
 * Checks that JwtHelper.ValidateConfigJwt accepts a configuration JWT only when its signing
 * certificate is among the given ones, and that GetConfigValues reads the claims back into typed
 * values.
 */
using Common.Helpers;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests.Common;

public class ConfigurationJwtTests
{
    /// <summary>
    /// Builds a JWT signed with the certificate's private key, carrying PIN length limits, a
    /// trusted list and a configuration hash as claims.
    /// </summary>
    private static string SignedConfiguration(X509Certificate2 signer)
    {
        var payload = new JwtPayload { { "MinPinLength", 6 }, { "MaxPinLength", 8 }, { "Trusted", new[] { "MIIB" } }, { "ConfigurationHash", "h1" } };
        var token = new JwtSecurityToken(new JwtHeader(new X509SigningCredentials(signer)), payload);
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    [Fact]
    public void ListedSignerValidatesAndYieldsValues()
    {
        var signer = TestSupport.CreateCertificate("CN=Config Signer");
        // The signer is second in the list, so a match need not be the first entry.
        var jwt = JwtHelper.ValidateConfigJwt(SignedConfiguration(signer), new List<X509Certificate2> { TestSupport.CreateCertificate(), signer });

        var values = JwtHelper.GetConfigValues(jwt!);
        Assert.Equal(6, values!.MinPinLength);
        Assert.Equal(8, values.MaxPinLength);
        Assert.Equal(new[] { "MIIB" }, values.Trusted);
        Assert.Equal("h1", values.ConfigurationHash);
    }

    [Fact]
    public void UnlistedSignerIsRefused()
    {
        var jwt = SignedConfiguration(TestSupport.CreateCertificate("CN=Someone Else"));
        // A validly signed token whose signer is not in the list yields null rather than an
        // exception.
        Assert.Null(JwtHelper.ValidateConfigJwt(jwt, new List<X509Certificate2> { TestSupport.CreateCertificate("CN=Config Signer") }));
    }
}
