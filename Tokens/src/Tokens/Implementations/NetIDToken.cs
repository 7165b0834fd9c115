/*
 * Lets a smart card token be driven through PKCS#11 for two PIN types, authentication and
 * signature. IsSlotSupported picks a slot for a PIN type by keywords in its token label. Login and
 * UnblockPIN both check state and PIN type, open a read-write session for that type, and then hand
 * the PIN bytes to the card inside SecureStringHelper callbacks. Unblocking goes straight to a
 * native function in iidp11.dll rather than through the library's session API.
 */
using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.LowLevelAPI80;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Common.Helpers;
using Common.Models;
using Tokens.Models;
using Tokens.Models.Exceptions;

namespace Tokens.Implementations
{
    /// <summary>
    /// Implementation for NetID cards.
    /// </summary>
    public class NetIDToken : BaseToken
    {
        /// <summary>
        /// GetSupportedPINTypes returns this same static list, so every instance shares it.
        /// </summary>
        private static readonly List<PinType> SupportedPinTypes = [PinType.Authentication, PinType.Signature];
        /// <summary>
        /// Keywords are lower case because IsSlotSupported lowercases the token label before a
        /// substring test; a label "Min Signering" matches "signering".
        /// </summary>
        private static readonly IReadOnlyDictionary<PinType, List<string>> SupportedPinLabels = new Dictionary<PinType, List<string>>
        {
            { PinType.Authentication, new List<string> { "legitimering", "inloggning", "autentisering", "identification", "authentication" } },
            { PinType.Signature, new List<string> { "underskrift", "signering", "signatur", "signature", "signing" } },
        };

        /// <summary>
        /// Calls the library export directly, with the raw session handle and explicit buffer
        /// lengths.
        /// </summary>
        [DllImport("iidp11.dll", EntryPoint = "C_UnblockPIN", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint C_UnblockPIN(ulong session, byte[] pinData, uint pinDataLength, byte[] pukData, uint pukDataLength);

        public override void UnblockPIN(PinType type, SecureString newPin, SecureString puk)
        {
            VerifyInitialized();
            VerifyPINType(type);
            CloseAllSessions();
            var session = GetSession(type, SessionType.ReadWrite);
            // The inner lambda sees both the new PIN and the PUK bytes at once; any result other
            // than CKR_OK becomes a Pkcs11Exception.
            SecureStringHelper.ProcessSecureString(newPin, newPinBuf =>
                    SecureStringHelper.ProcessSecureString(puk, pukBuf =>
                    {
                        CKR rv = (CKR)C_UnblockPIN(session.SessionId, newPinBuf, (uint)newPinBuf.Length, pukBuf, (uint)pukBuf.Length);
                        if (rv != CKR.CKR_OK)
                        {
                            throw new Pkcs11Exception("C_UnblockPIN", rv);
                        }
                    }));
        }

        public override List<PinType> GetSupportedPINTypes() => SupportedPinTypes;

        public override bool IsSlotSupported(ISlot? slot, PinType type)
        {
            VerifyPINType(type);
            if (slot == null)
            {
                throw new TokenException($"Slot not available when checking support for PIN type ({type})");
            }

            string label = slot.GetTokenInfo().Label;
            // The first keyword found anywhere in the label wins; a type with no dictionary entry
            // would throw KeyNotFoundException here.
            foreach (string pinLabel in SupportedPinLabels[type])
            {
                if (label.ToLower().Contains(pinLabel))
                {
                    return true;
                }
            }
            return false;
        }

        public override void Login(PinType type, SecureString pin)
        {
            VerifyInitialized();
            VerifyPINType(type);
            var session = GetSession(type, SessionType.ReadWrite);

            // A session that is already logged in counts as success, so calling Login twice is
            // harmless; every other PKCS#11 error is rethrown.
            try
            {
                SecureStringHelper.ProcessSecureString(pin, pinBuf =>
                {
                    Logger?.LogDebug("Calling C_Login as CKU_USER");
                    session.Login(CKU.CKU_USER, pinBuf);
                });
            }
            catch (Pkcs11Exception ex)
            {
                if (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                    Logger?.LogDebug("User was already logged in");
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
