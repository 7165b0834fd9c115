using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.LowLevelAPI80;
using System.Security.Cryptography.X509Certificates;
using Tokens.Models;
using Tokens.Models.Exceptions;

namespace Tokens.Implementations
{
    /// <summary>
    /// Implementation for cards from before the T-series card release.
    /// To be used on older cards that were up and running at the time of push release.
    /// </summary>
    /// <remarks>
    /// CKA_IDs
    /// - Signature       : 0x46
    /// - Authentication  : 0x45
    /// </remarks>
    public class LegacySACToken : SACToken
    {
        /// <summary>
        /// Both the handle and the CKA_ID must be found for success, so an unknown key name yields
        /// false even though the search still runs with a null ID.
        /// </summary>
        protected override bool FindKeyHandle(ISession session, string keyId, bool privateKey, out IObjectHandle? keyHandle, out byte[]? ckaId)
        {
            ckaId = GetCkaIdFromKeyId(keyId);
            keyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, privateKey), privateKey ? "private key" : "public key", true);
            return keyHandle != null && ckaId != null;
        }

        /// <summary>
        /// Key name variants collapse onto two CKA_IDs, the same mapping as the legacy NetID token.
        /// </summary>
        private byte[]? GetCkaIdFromKeyId(string keyId)
        {
            switch (keyId)
            {
                case "Identification":
                case "IdentificationB":
                case "IdentificationC":
                case "ADD_Identification":
                    // Authentication key ID, matching the 0x45 in the class remarks.
                    return new byte[] { 0x45 };
                case "Signature":
                case "SignatureB":
                case "SignatureC":
                case "ADD_Signature":
                    return new byte[] { 0x46 };
                // Unknown names are logged and return null rather than throwing; the caller
                // decides via the false result.
                default:
                    Logger?.LogError("Unknown Key ID: {id}", keyId);
                    return null;
            }
        }
    }
}
