/*
 * Implements a PKCS#11 smart-card token on top of BaseToken, using Pkcs11Interop together with a
 * set of custom object classes, attributes and user roles, plus one native call from
 * libeToken.dylib. The authentication PIN uses the standard CKU_USER and CKU_SO roles. The
 * signature PIN uses custom roles, and its retry counters are read from a hardware feature object
 * located by GetHwFeatureObject. Certificates are sorted into signature or authentication by
 * finding the private shadow key with the same CKA_ID and reading its CKA_ALWAYS_AUTHENTICATE
 * flag. Key pairs are looked up or created through the shadow key's key-container attribute, which
 * ties a key ID string to a CKA_ID. Operations that reach the token first call VerifyInitialized
 * and VerifyPINType, then take a session from GetSession for the requested PIN type.
 */
using Common.Helpers;
using Common.Models;
using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Tokens.Models;
using Tokens.Models.Exceptions;

namespace Tokens.Implementations
{
    public class SACToken : BaseToken
    {
        // Can't use the Net.Pkcs11Interop enums for these because they are defined as int
        protected static readonly uint ETCKO_SHADOW_PRIVATE_KEY        = 0x80005001;
        /// <summary>
        /// These custom codes are cast to the library's CKA, CKU, CKO or CKH-typed parameters only
        /// where they are used, for example (CKA)ETCKA_RETRY_IMPORT_PIN in IsPinBlocked.
        /// </summary>
        protected static readonly uint ETCKA_PRIVATEKEY_NO_AUTH_CHECK  = 0x80001307;
        protected static readonly uint ETCKA_CAPI_KEY_CONTAINER        = 0x80001301;
        protected static readonly uint ETCKA_CAPI_KEYSIGNATURE         = 0x80001302;
        protected static readonly uint ETCKA_ALWAYS_LOGIN_USER         = 0x80001306;
        protected static readonly uint ETCKA_2NDAUTH_PIN               = 0x80001402;
        protected static readonly uint ETCKU_ROLE_3                   = 0x80000002;
        protected static readonly uint ETCKU_ROLE_4                   = 0x80000003;
        protected static readonly uint ETCKH_TOKEN_OBJECT             = 0x80005002;
        protected static readonly uint ETCKA_RETRY_IMPORT_PIN         = 0x80001152;
        protected static readonly uint ETCKA_RETRY_IMPORT_PIN_MAX     = 0x80001153;
        protected static readonly uint ETCKA_RETRY_PUK                = 0x80001154;
        /// <summary>
        /// UnblockPIN passes this value to ETC_InitPIN only when no hardware feature object can be
        /// found; otherwise the token's own maximum is used.
        /// </summary>
        protected static readonly ulong DEFAULT_SIGNATURE_PIN_MAX_RETRIES = 3;

        /// <summary>
        /// This single static list is shared by every instance and returned as-is by
        /// GetSupportedPINTypes. IsSlotSupported and VerifyPINType-style checks compare against it.
        /// </summary>
        private static readonly List<PinType> SupportedPinTypes = new List<PinType> { PinType.Authentication, PinType.Signature };

        /// <summary>
        /// UnblockPIN is the only caller of this native export. It passes the handle of a session
        /// already logged in with the PUK under ETCKU_ROLE_4 and casts the returned code to CKR;
        /// any result other than CKR_OK is turned into a Pkcs11Exception.
        /// </summary>
        [DllImport("libeToken.dylib", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint ETC_InitPIN(
            ulong session,                // [in] SessionHandle
            byte[] pPin,                  // [in] UInt8*
            ulong ulPinLen,               // [in] UInt32
            ulong ulRetryCounter,         // [in] UInt32
            bool toBeChanged);            // [in] Boolean

        #region IToken

        public override List<PinType> GetSupportedPINTypes()
        {
            // The shared static list is returned rather than a copy, so a caller that changes it
            // changes it for every SACToken.
            return SupportedPinTypes;
        }

        /// <summary>
        /// The PUK always authenticates the unblock, but the role and the call differ by PIN type.
        /// For the signature PIN, the code logs in with ETCKU_ROLE_4, reads the maximum retry count
        /// and resets the PIN through the native ETC_InitPIN. For the authentication PIN, it logs
        /// in as CKU_SO and uses the standard InitPin.
        /// </summary>
        public override void UnblockPIN(PinType type, SecureString newPin, SecureString puk)
        {
            VerifyInitialized();
            VerifyPINType(type);

            // Login must be performed in a new R/W session
            CloseAllSessions(); // See note in GetSession()

            // The session is requested after CloseAllSessions, so it is a freshly opened
            // read/write session for this PIN type.
            ISession session = GetSession(type, SessionType.ReadWrite);

            // Unblock of signature PIN is performed in CK_USER context,
            // unblock of authentication PIN is performed in CK_SO context
            if (type == PinType.Signature)
            {
                // This value starts at the fallback of 3 and is replaced only if the feature
                // object exists. For example, a token reporting 5 makes ETC_InitPIN set a new PIN
                // allowing 5 attempts.
                ulong maxRetries = DEFAULT_SIGNATURE_PIN_MAX_RETRIES;
                // MAX_RETRIES attribute is "READ ONLY", and can only be read from CK_USER context

                // Login as CK_USER with the PUK to access H/W feature object
                Logger?.LogDebug("Calling C_Login as ETCKU_ROLE_4");
                // The PUK is exposed as a plain buffer only inside this callback. The
                // feature-object lookup below depends on this login having succeeded, because the
                // max-retries attribute is readable only in this user context.
                SecureStringHelper.ProcessSecureString(puk, pukBuf => session.Login((CKU)ETCKU_ROLE_4, pukBuf));

                // Find H/W feature object
                IObjectHandle hwFetureObject = GetHwFeatureObject(session);
                if (hwFetureObject != null)
                {
                    // Read MAX_RETRIES
                    List<IObjectAttribute> attributes = session.GetAttributeValue(hwFetureObject, new List<CKA>() { (CKA)ETCKA_RETRY_IMPORT_PIN_MAX });
                    // Index 0 is the only attribute requested in the template just above, so this
                    // is ETCKA_RETRY_IMPORT_PIN_MAX.
                    maxRetries = attributes[0].GetValueAsUlong();
                    Logger?.LogDebug("Read signature PIN max retries from token: {retries}", maxRetries);
                }
                else
                {
                    Logger?.LogWarning("Could not find H/W feature object on token. Using default signature PIN max retries: {retries}", DEFAULT_SIGNATURE_PIN_MAX_RETRIES);
                }

                // Unblock signature PIN
                SecureStringHelper.ProcessSecureString(newPin, newPinBuf =>
                {
                    // The length is taken from the decoded buffer. The last argument is false, so
                    // the new PIN is not flagged as one that must be changed.
                    CKR rv = (CKR)ETC_InitPIN(session.SessionId, newPinBuf, (ulong)newPinBuf.Length, maxRetries, false);
                    if (rv != CKR.CKR_OK)
                        throw new Pkcs11Exception("ETC_InitPIN", rv);
                });
            }
            else
            {
                // Login as CK_SO with the PUK
                SecureStringHelper.ProcessSecureString(puk, pukBuf =>
                {
                    // The two callbacks are nested so that both the PUK and new PIN buffers exist
                    // together while the SO login and InitPin run back to back.
                    SecureStringHelper.ProcessSecureString(newPin, newPinBuf =>
                    {
                        Logger?.LogDebug("Calling C_Login as CKU_SO");
                        // C_InitPIN only sets the normal user PIN when called from an SO session,
                        // which is why the SO login has to come first here.
                        session.Login(CKU.CKU_SO, pukBuf);

                        // Unblock CK_CRYPTOKI_USER_PIN
                        session.InitPin(newPinBuf);
                    });
                });
            }

            // This line is reached only when every call above succeeded; an exception from a login
            // or init call leaves this method before the logout.
            session.Logout();
        }

        /// <summary>
        /// The PIN type picks both the session and the role: signature logs in with the custom
        /// ETCKU_ROLE_3, and authentication logs in with the standard CKU_USER. Errors from
        /// session.Login propagate unchanged.
        /// </summary>
        public override void Login(PinType type, SecureString pin)
        {
            VerifyInitialized();
            VerifyPINType(type);

            ISession session = GetSession(type, SessionType.ReadWrite);

            // The PIN is decoded into a byte buffer only for the duration of this callback, and
            // the login happens inside it.
            SecureStringHelper.ProcessSecureString(pin, pinBuf =>
            {
                if (type == PinType.Signature)
                {
                    Logger?.LogDebug("Calling C_Login as ETCKU_ROLE_3");
                    session.Login((CKU)ETCKU_ROLE_3, pinBuf);
                }
                else
                {
                    Logger?.LogDebug("Calling C_Login as CKU_USER");
                    session.Login(CKU.CKU_USER, pinBuf);
                }
            });
        }

        /// <summary>
        /// The slot itself is not inspected. Any non-null slot is accepted when the type is
        /// Authentication or Signature, and a null slot or any other type gives false.
        /// </summary>
        public override bool IsSlotSupported(ISlot slot, PinType type)
        {
            if (slot != null && GetSupportedPINTypes().Contains(type))
                return true;

            return false;
        }

        /// <summary>
        /// Reads every X.509 certificate object and keeps those that belong to the requested PIN
        /// type. Any non-TokenException raised along the way, including a certificate value that
        /// X509Certificate2 cannot parse, is wrapped in a TokenException, so one bad certificate
        /// fails the whole call.
        /// </summary>
        public override List<X509Certificate2> GetCertificates(PinType type)
        {
            VerifyInitialized();
            VerifyPINType(type);

            List<X509Certificate2> ret = new List<X509Certificate2>();

            try
            {
                // A read-only session is enough here because objects are only searched and read,
                // never changed.
                ISession session = GetSession(type, SessionType.ReadOnly);

                // Enumerate certificate objects
                List<IObjectAttribute> oTemplate = new List<IObjectAttribute>()
                {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                };

                List<IObjectHandle> handles = session.FindAllObjects(oTemplate);
                Logger?.LogDebug("Found {count} certificate objects on token", handles.Count);

                // Extract certificates
                foreach (IObjectHandle handle in handles)
                {
                    // The order of this template fixes the indexes used below: attributes[0] is
                    // CKA_ID and attributes[1] is the DER certificate value.
                    List<CKA> aTemplate = new List<CKA>() { CKA.CKA_ID, CKA.CKA_VALUE };
                    List<IObjectAttribute> attributes = session.GetAttributeValue(handle, aTemplate);

                    byte[] ckaId = attributes[0].GetValueAsByteArray();
                    // Without an ID there is no way to find the matching shadow key, so these
                    // certificates are never returned. They are only parsed so their fields can be
                    // logged.
                    if (ckaId == null || ckaId.Length == 0)
                    {
                        // Okay this case is no joke. We seen a smart cards with certificate which had entirely empty attributes
                        // name, filename, thumbprint, all empty. The only way to detect the certificate is to read the value and create a X509Certificate2 to check out the fields.
                        try
                        {
                            X509Certificate2 testCert = new X509Certificate2(attributes[1].GetValueAsByteArray());
                            Logger?.LogWarning("Skipping certificate with No CKA_ID (Serialnumber={number}, Subject={subject}, Issuer={issuer})",
                                             testCert.SerialNumber, testCert.Subject, testCert.Issuer);
                        }
                        catch (Exception e)
                        {
                            // broken cert, just ignore
                            Logger?.LogError("Could not load corrupted certificate without CKA_ID: {message}", e.Message);
                        }
                        // The skip happens whether or not the certificate parsed, so a corrupt
                        // value here does not abort the enumeration the way it would in the add
                        // paths below.
                        continue;
                    }

                    // A token may store both signature and authentication certificates.
                    //  To distinguish certificate types, CKA_ALWAYS_AUTHENTICATE of the matching private shadow key is checked.

                    Logger?.LogDebug("Finding private shadow key for certificate (CKA_ID={id})", HexHelper.ToHexString(ckaId));
                    // Find private shadow key with same CKA_ID 
                    List<IObjectAttribute> kTemplate = new List<IObjectAttribute>()
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, ETCKO_SHADOW_PRIVATE_KEY),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId)
                    };

                    // The result of this search decides the type. No shadow key means an
                    // authentication certificate. With one or more keys, only the first key's
                    // CKA_ALWAYS_AUTHENTICATE is used.
                    List<IObjectHandle> keyHandles = session.FindAllObjects(kTemplate);
                    // When no key is found and Signature was requested, neither branch runs, so
                    // the certificate is silently left out.
                    if (keyHandles.Count == 0 &&  type == PinType.Authentication)
                    {
                        // Certificates without a private shadow key are treated as authentication certificates
                        Logger?.LogDebug("Found authentication certificate (CKA_ID={id})", HexHelper.ToHexString(ckaId));
                        ret.Add(new X509Certificate2(attributes[1].GetValueAsByteArray()));
                        continue;
                    }
                    else if (keyHandles.Count > 0)
                    {
                        // With duplicates, keyHandles[0] alone decides the type; the warning is
                        // the only sign that other keys share the ID.
                        if (keyHandles.Count > 1)
                            Logger?.LogWarning("Multiple private keys are using the same CKA_ID: {id}", HexHelper.ToHexString(ckaId));

                        // Both attributes are fetched in one call, but only index 0,
                        // CKA_ALWAYS_AUTHENTICATE, takes part in the decision below.
                        List<CKA> aTemplate2 = new List<CKA>() { CKA.CKA_ALWAYS_AUTHENTICATE, (CKA)ETCKA_PRIVATEKEY_NO_AUTH_CHECK };                    
                        List<IObjectAttribute> attributes2 = session.GetAttributeValue(keyHandles[0], aTemplate2);
                        // CKA_ALWAYS_AUTHENTICATE -> Signature cert, else authentication cert
                        bool alwaysAuthenticate = attributes2[0].GetValueAsBool();

                        // This matches GetOrGenerateKeyPair, which sets CKA_ALWAYS_AUTHENTICATE to
                        // true only for Sign key specs. A generated signing key's certificate
                        // therefore lands here, and an authentication key's certificate lands in
                        // the next branch.
                        if (alwaysAuthenticate && type == PinType.Signature)
                        {
                            Logger?.LogDebug("Found signature certificate (CKA_ID={id}, CKA_ALWAYS_AUTHENTICATE=True)",
                                             HexHelper.ToHexString(ckaId));
                            ret.Add(new X509Certificate2(attributes[1].GetValueAsByteArray()));
                        } 
                        else if (!alwaysAuthenticate && type == PinType.Authentication)
                        {
                            Logger?.LogDebug("Found authentication certificate (CKA_ID={id}, CKA_ALWAYS_AUTHENTICATE=False)",
                                             HexHelper.ToHexString(ckaId));
                            ret.Add(new X509Certificate2(attributes[1].GetValueAsByteArray()));
                        }
                        else
                        {
                            Logger?.LogDebug("Skipping certificate not matching requested PIN type");
                        }
                        
                    }
                }

                Logger?.LogDebug("Listing found certificates");
                foreach (var cert in ret)
                {
                    Logger?.LogDebug("Serialnumber={number}, Subject={subject}, Issuer={issuer}", cert.SerialNumber, cert.Subject, cert.Issuer);
                }

            }
            catch (Exception e)
            {
                // A TokenException is rethrown as-is so it is not wrapped twice; every other
                // exception gets the GetCertificates context added.
                if (e is TokenException)
                    throw;

                throw new TokenException("Error during call to GetCertificates", e);
            }

            return ret;
        }

        /// <summary>
        /// Only the signature PIN is checked here, using the token's remaining-attempt counter. The
        /// authentication PIN, and a signature PIN on a token without the feature object, fall back
        /// to BaseToken.
        /// </summary>
        public override bool IsPinFinalTry(PinType type)
        {
            if (type == PinType.Signature)
            {
                VerifyInitialized();
                VerifyPINType(type);

                ISession session = GetSession(type, SessionType.ReadOnly);

                IObjectHandle hwFetureObject = GetHwFeatureObject(session);
                if (hwFetureObject != null)
                {
                    // Read RETRY_IMPORT_PIN value
                    List<CKA> aTemplate = new List<CKA>() { (CKA)ETCKA_RETRY_IMPORT_PIN };
                    List<IObjectAttribute> attributes = session.GetAttributeValue(hwFetureObject, aTemplate);

                    // Final try means fewer than two attempts remain. A counter of 1 or 0 gives
                    // true, and 2 or more gives false.
                    ulong retry = attributes[0].GetValueAsUlong();
                    if (retry < 2)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    Logger?.LogError("Could not find H/W feature object on token. Unable to determine if signature PIN is final try.");
                }
            }

            // This is reached both for non-signature types and when the feature object is missing;
            // the error logged above does not stop the base check.
            return base.IsPinFinalTry(type);
        }

        /// <summary>
        /// The signature PIN counts as blocked when its remaining-attempt counter, the same
        /// attribute IsPinFinalTry reads, is exactly 0.
        /// </summary>
        public override bool IsPinBlocked(PinType type)
        {
            if (type == PinType.Signature)
            {
                VerifyInitialized();
                VerifyPINType(type);

                ISession session = GetSession(type, SessionType.ReadOnly);

                IObjectHandle hwFetureObject = GetHwFeatureObject(session);
                if (hwFetureObject != null)
                {
                    List<CKA> aTemplate = new List<CKA>() { (CKA)ETCKA_RETRY_IMPORT_PIN };
                    List<IObjectAttribute> attributes = session.GetAttributeValue(hwFetureObject, aTemplate);

                    ulong retry = attributes[0].GetValueAsUlong();
                    return retry == 0;
                }
                else
                {
                    Logger?.LogError("Could not find H/W feature object on token. Unable to determine if signature PIN is locked.");
                }
            }

            return base.IsPinBlocked(type);
        }

        /// <summary>
        /// For the signature type, the PUK counter in ETCKA_RETRY_PUK is read instead of the PIN
        /// counter. A value of 0 means blocked.
        /// </summary>
        public override bool IsPukBlocked(PinType type)
        {
            if (type == PinType.Signature)
            {
                VerifyInitialized();
                VerifyPINType(type);

                ISession session = GetSession(type, SessionType.ReadOnly);

                IObjectHandle hwFetureObject = GetHwFeatureObject(session);
                if (hwFetureObject != null)
                {
                    List<CKA> aTemplate = new List<CKA>() { (CKA)ETCKA_RETRY_PUK };
                    List<IObjectAttribute> attributes = session.GetAttributeValue(hwFetureObject, aTemplate);

                    ulong retry = attributes[0].GetValueAsUlong();
                    return retry == 0;
                }
                else
                {
                    Logger?.LogError("Could not find H/W feature object on token. Unable to determine if signature PIN is locked.");
                }
            }

            return base.IsPukBlocked(type);
        }

        #endregion

        #region BaseToken

        // Generates new key pair or gets handles of existing one
        protected override bool GetOrGenerateKeyPair(ISession session, KeySpec keySpec, out IObjectHandle publicKeyHandle, out IObjectHandle privateKeyHandle, out byte[] ckaId)
        {
            // A null keySpec also lands here through the null-conditional, so both a missing spec
            // and a missing ID throw NotImplementedException.
            if (keySpec?.KeyId == null)
            {
                // No extensions or any other way to store the key information on this token
                throw new NotImplementedException("Unspecified key ID is not supported");
            }

            // Encoding.ASCII replaces characters outside ASCII with '?', so the container name
            // stored on the token is always in this ASCII form.
            byte[] keyIdBytes = Encoding.ASCII.GetBytes(keySpec.KeyId);

            // A shadow key whose container attribute equals the ASCII key ID is reused instead of
            // generating a new one. Its CKA_ID then locates the public key, which shares that ID.
            if (FindKeyHandle(session, keySpec.KeyId, true, out privateKeyHandle, out ckaId))
            {
                // Existing key pair
                Logger?.LogDebug("Using existing key pair (Key ID = {id}", keySpec.KeyId);
                publicKeyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, false), $"public key with CKA_ID = {HexHelper.ToHexString(ckaId)}");
            }
            else
            {
                // A new pair uses the ASCII key ID itself as CKA_ID. For example, the key ID "K1"
                // becomes the two bytes 0x4B 0x31 in both CKA_ID and the container attribute,
                // which is what FindKeyHandle searches on later.
                ckaId = keyIdBytes;

                // Key pair generation
                IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN);

                // Set attributes for new public key
                List<IObjectAttribute> publicKeyAttributes = new List<IObjectAttribute>();
                publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));                                              // Persistent key
                publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false));                                           // Public key - no need to protect with PIN
                publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ENCRYPT, true));                                            // Public key can be used to encrypt
                publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY, true));                                             // Public key can be used to verify
                publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VERIFY_RECOVER, true));                                     // Public key can be used to verify
                publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_WRAP, true));                                               // Public key can be used to wrap
                // Specification must be a decimal bit length such as "2048". Text that ulong.Parse
                // cannot read throws before any key is generated.
                publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS_BITS, ulong.Parse(keySpec.Specification)));           // Key length
                publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 0x01, 0x00, 0x01 }));          // Exponent 65537 in MSB order
                publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId));                                                // Key identifier
                publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keySpec.KeyId));                                     // Key friendly name
                publicKeyAttributes.Add(session.Factories.ObjectAttributeFactory.Create(ETCKA_CAPI_KEY_CONTAINER, keyIdBytes));                             // Windows KSC.dll -> friendly name


                // Set attributes for new private key
                List<IObjectAttribute> privateKeyAttributes = new List<IObjectAttribute>()
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),                                      // Persistent key
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, true),                                    // Private key - must be protected with PIN
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, true),                                  // Private key is sensitive so warning is issued if it is tried to be accessed without PIN
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, keySpec.Type == KeySpecType.Auth),        // Only authentication private key can be used to decrypt
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DERIVE, keySpec.Type == KeySpecType.Auth),         // Only authentication private key can be used to derive
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true),                                        // Private key can be used to sign
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN_RECOVER, true),                                // Private key can be used to sign with recovery
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_UNWRAP, true),                                      // Private key can be used to unwrap
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId),                                         // Key identifier
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, keySpec.KeyId),                              // Key friendly name
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ALWAYS_AUTHENTICATE, keySpec.Type == KeySpecType.Sign), // Authentication = Not always authenticate, Signature = Always authenticate
                session.Factories.ObjectAttributeFactory.Create(ETCKA_CAPI_KEY_CONTAINER, keyIdBytes),                            // Windows KSC.dll -> friendly name
            };

                // Only the private key carries CKA_ALWAYS_AUTHENTICATE. GetCertificates relies on
                // this flag, through the matching shadow key, to sort certificates made for this
                // key.
                Logger?.LogDebug("Generating new key pair (Key ID = {id})", keySpec.KeyId);

                // Generate key pair
                session.GenerateKeyPair(mechanism, publicKeyAttributes, privateKeyAttributes, out publicKeyHandle, out privateKeyHandle);
                Logger?.LogDebug("Keypair successfully generated");
            }

            // True only if all three outputs are set. On the reuse path, a public key that
            // FindOneObject does not return makes the result false even though the private key
            // exists.
            return (publicKeyHandle != null && privateKeyHandle != null && ckaId != null);
        }

        // Finds key with specified key ID
        protected override bool FindKeyHandle(ISession session, string keyId, bool privateKey, out IObjectHandle keyHandle, out byte[] ckaId)
        {
            // Find private shadow key by key container name to get CKA_ID (the same as CKA_ID for key pair)
            byte[] keyIdBytes = Encoding.ASCII.GetBytes(keyId);

            // The search targets the shadow private key class whatever privateKey says. That flag
            // only changes the description handed to FindOneObject.
            List<IObjectAttribute> oTemplate = new List<IObjectAttribute>()
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, ETCKO_SHADOW_PRIVATE_KEY),
                session.Factories.ObjectAttributeFactory.Create(ETCKA_CAPI_KEY_CONTAINER, keyIdBytes),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true)  // Key is not a session key
            };

            keyHandle = FindOneObject(session, oTemplate, privateKey ? "private key" : "public key");
            if (keyHandle != null)
            {
                // The returned CKA_ID is what links this shadow key to its certificate and public
                // key, as used in GetOrGenerateKeyPair and GetCertificates.
                ckaId = GetAttributeAsByteArray(session, keyHandle, CKA.CKA_ID);
            }
            else
            {
                ckaId = null;
            }

            // Returns false when there is no matching key or the key has no readable CKA_ID.
            return (keyHandle != null && ckaId != null);
        }

        #endregion

        #region Private methods

        // Finds the token's H/W feature object
        private IObjectHandle GetHwFeatureObject(ISession session)
        {
            // Find H/W feature token object
            List<IObjectAttribute> oTemplate = new List<IObjectAttribute>()
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_HW_FEATURE),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_HW_FEATURE_TYPE, (CKO)ETCKH_TOKEN_OBJECT)
            };

            // Every caller treats a null result as "no feature object" and then falls back to a
            // default count or the base class check.
            return FindOneObject(session, oTemplate, "H/W feature object");
        }
        #endregion
    }
}
