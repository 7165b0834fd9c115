using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;

namespace Common.Models.Fido2
{
    public partial class OobAuthSecretChallengeExtensionResult
    {
        /// <summary>
        /// A JWT carrying the challenge in its authSecretChallenge claim, signed (ES256) with the
        /// auth secret's private key (base64 PKCS#8), as a CBOR text string.
        /// </summary>
        public override PeterO.Cbor.CBORObject GetExtensionData()
        {
            using var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(PrivateKey!), out _);
            var credentials = new SigningCredentials(new ECDsaSecurityKey(key), SecurityAlgorithms.EcdsaSha256);
            var token = new JwtSecurityToken(claims: new[] { new Claim(JwtTokenClaim, Challenge ?? string.Empty) }, signingCredentials: credentials);
            return PeterO.Cbor.CBORObject.FromObject(new JwtSecurityTokenHandler().WriteToken(token));
        }
    }
}
