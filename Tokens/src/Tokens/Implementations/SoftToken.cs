using Common.Helpers;
using Common.Models;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Security.Cryptography.X509Certificates;
using Tokens.Models;
using Tokens.Models.Exceptions;

namespace Tokens.Implementations;

/// <summary>
/// An implementation of a software token using a PKCS#11 compliant HSM.
/// </summary>
public class SoftToken : BaseToken
{
    /// <summary>
    /// Contains the currently supported PIN types.
    /// </summary>
    private static readonly List<PinType> SupportedPinTypes =
    [
        PinType.Authentication,
        PinType.Signature
    ];

    /// <summary>
    /// Contains the labels that a slot needs in order for the associated token to be usable.
    /// </summary>
    private static readonly IReadOnlyDictionary<PinType, List<string>> SupportedPinLabels = new Dictionary<PinType, List<string>>()
    {
        { PinType.Authentication, new List<string>() {"legitimering", "inloggning", "autentisering", "identification", "authentication"} },
        { PinType.Signature, new List<string>() {"underskrift", "signering", "signatur", "signature", "signing"} }
    };

    /// <summary>
    /// Maximum number of PUK retries before the token is declared dead.
    /// </summary>
    private static readonly int MaxPukRetries = 10;

    /// <summary>
    /// Maximum number of PIN retries before the PIN is "blocked" to the token.
    /// </summary>
    private static readonly int MaxPinRetries = 3;

    /// <summary>
    /// Fallback token ATR.
    /// </summary>
    public static readonly string ATR = "0102030405060708090A0B0C0D0E0F";

    /// <summary>
    /// Fallback reader name.
    /// </summary>
    public static readonly string ReaderName = "SoftHSM slot ID";

    /// <summary>
    /// Keeps track of number of PUK retries used (we don't have any real way to get this information).
    /// </summary>
    private int pukRetries = MaxPukRetries;

    /// <summary>
    /// Keeps track of the number of retries for the basic PIN (we don't have any real way to get this information).
    /// </summary>
    private int basicPinRetries = MaxPinRetries;

    /// <summary>
    /// Keeps track of the number of retries for the signature PIN (we don't have any real way to get this information).
    /// </summary>
    private int signaturePinRetries = MaxPinRetries;

    /// <summary>
    /// Public constructor.
    /// </summary>
    public SoftToken()
    {
    }

    public override List<PinType> GetSupportedPINTypes()
    {
        return SupportedPinTypes;
    }

    public override bool IsSlotSupported(ISlot slot, PinType type)
    {
        VerifyPINType(type);

        if (slot is null)
        {
            throw new TokenException($"Slot not available when checking support for PIN type ({type.ToString()})");
        }

        // The slot's token label decides which PIN type it serves, since the slot gives no other
        // marker.
        string label = slot.GetTokenInfo().Label;

        // look for PIN support that relates to provided type
        foreach (string supportedPinLabel in SupportedPinLabels[type])
        {
            // The match is a lowercase substring check, so a label such as "Test Signatur 1"
            // qualifies for Signature. A label with words from both lists supports both PIN types.
            if (label.ToLower().Contains(supportedPinLabel))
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

        Exception pkcs11Exception = null;
        ISession session = GetSession(type, SessionType.ReadWrite);

        try
        {
            // check if we still let a new login attempt be made (approximation of real PIN validation states)
            if ((type == PinType.Authentication && basicPinRetries > 0) || (type == PinType.Signature && signaturePinRetries > 0))
            {
                SecureStringHelper.ProcessSecureString(pin, pinBuf =>
                {
                    session.Login(CKU.CKU_USER, pinBuf);
                });

                switch (type)
                {
                    // keep track of basic retries (because we don't have any reliable way to get this info from the PKCS#11 lib)
                    case PinType.Authentication:
                        basicPinRetries = MaxPinRetries;
                        break;

                    // keep track of signature retries (because we don't have any reliable way to get this info from the PKCS#11 lib)
                    case PinType.Signature:
                        signaturePinRetries = MaxPinRetries;
                        break;
                }
            }
        }
        catch (Pkcs11Exception e)
        {
            // Only a wrong PIN costs a try. Any other PKCS#11 error leaves the counters unchanged
            // and is rethrown as it is.
            if (e.RV == CKR.CKR_PIN_INCORRECT)
            {
                switch (type)
                {
                    // keep track of basic retries (because we don't have any reliable way to get this info from the PKCS#11 lib)
                    case PinType.Authentication:
                        if (basicPinRetries > 0)
                        {
                            basicPinRetries--;
                        }
                        break;

                    // keep track of signature retries (because we don't have any reliable way to get this info from the PKCS#11 lib)
                    case PinType.Signature:
                        if (signaturePinRetries > 0)
                        {
                            signaturePinRetries--;
                        }
                        break;
                }
            }
            pkcs11Exception = e;
        }

        // Checked after the catch so that the attempt that uses up the last retry reports
        // CKR_PIN_LOCKED in place of CKR_PIN_INCORRECT. Once a counter is 0 the login block above
        // is skipped, so every later call also throws CKR_PIN_LOCKED without reaching the token.
        if ((type == PinType.Authentication && basicPinRetries == 0) || (type == PinType.Signature && signaturePinRetries == 0))
        {
            // pretend the session login failed because the PIN is already locked on card
            throw new Pkcs11Exception("C_Login", CKR.CKR_PIN_LOCKED);
        }

        // if there was a login error thrown we want to make sure that the error is being handled correctly upstream, let it bubble up
        if (pkcs11Exception != null)
        {
            throw pkcs11Exception;
        }
    }

    /// <summary>
    /// Logs in as SecurityOfficer with the PUK, then sets a new user PIN with InitPin. Both the PUK
    /// counter and the counter for the given PIN type go back to full only after the PUK login
    /// succeeds.
    /// </summary>
    public override void UnblockPIN(PinType type, SecureString newPin, SecureString puk)
    {
        VerifyInitialized();
        VerifyPINType(type);

        // certain cards (including the ones that we're testing on) actually need all sessions
        // to be closed before InitPIN can be called, this seems backwards since C_InitPIN is called 
        // within a session, but hey, we're playing nice
        CloseAllSessions();

        Exception pkcs11Exception = null;
        ISession session = GetSession(type, SessionType.ReadWrite);

        try
        {
            // create the keypair pin
            SecureStringHelper.ProcessSecureString(newPin, newPinBuf =>
            {
                // create the keypair puk
                SecureStringHelper.ProcessSecureString(puk, pukBuf =>
                {
                    // need to login with puk first to be able to create a new pin
                    session.Login(CKU.CKU_SO, pukBuf);

                    // keep track of puk retries (because we don't have any reliable way to get this info from the PKCS#11 lib)
                    pukRetries = MaxPukRetries;

                    // keep track of pin retries (because we don't have any reliable way to get this info
                    // from the PKCS#11 lib, we don't need to do this for SO because we can't fail
                    // an SO PIN login ahead of time)
                    switch (type)
                    {
                        case PinType.Authentication:
                            basicPinRetries = MaxPinRetries;
                            break;
                        case PinType.Signature:
                            signaturePinRetries = MaxPinRetries;
                            break;
                    }

                    // succesfully logged in as SO (with PUK), init the pins now
                    session.InitPin(newPinBuf);
                });
            });
            // succesfully unblocked pin, logout
            session.Logout();
        }
        catch (Pkcs11Exception e)
        {
            // A CKR_PIN_INCORRECT raised by InitPin is also counted as a failed PUK try, since the
            // code cannot tell it apart from a wrong PUK.
            if (e.RV == CKR.CKR_PIN_INCORRECT)
            {
                // keep track of puk retries (because we don't have any reliable way to get this info from the PKCS#11 lib)
                if (pukRetries > 0)
                {
                    pukRetries--;
                }
            }
            pkcs11Exception = e;
        }

        // Ordered like Login, so the tenth wrong PUK throws CKR_PIN_LOCKED. After that, every call
        // still goes through CloseAllSessions and a PUK login before it throws CKR_PIN_LOCKED
        // again.
        if (pukRetries == 0)
        {
            // pretend the session login failed because the PUK is already locked on card
            throw new Pkcs11Exception("C_Login", CKR.CKR_PIN_LOCKED);
        }

        // if there was a login error thrown we want to make sure that the error is being handled correctly upstream, let it bubble up
        if (pkcs11Exception != null)
        {
            throw pkcs11Exception;
        }
    }

    /// <summary>
    /// Any type other than Signature reads the authentication counter.
    /// </summary>
    public override bool IsPinBlocked(PinType type)
    {
        if (type == PinType.Signature)
        {
            return signaturePinRetries == 0;
        }
        return basicPinRetries == 0;
    }

    /// <summary>
    /// There is one PUK counter shared by all PIN types, so the type argument is ignored.
    /// </summary>
    public override bool IsPukBlocked(PinType type)
    {
        return pukRetries == 0;
    }

    /// <summary>
    /// True when exactly one try is left, which is 1 out of MaxPinRetries = 3.
    /// </summary>
    public override bool IsPinFinalTry(PinType type)
    {
        if (type == PinType.Signature)
        {
            return signaturePinRetries == 1;
        }
        return basicPinRetries == 1;
    }

    /// <summary>
    /// The certificate is matched on its DER-encoded subject and issuer names, compared byte for
    /// byte with the stored attributes.
    /// </summary>
    protected override List<IObjectAttribute> GetCertificateSearchTemplate(ISession session, X509Certificate2 certificate)
    {
        return new List<IObjectAttribute>()
        {
            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, certificate.SubjectName.RawData),
            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, certificate.IssuerName.RawData)
        };
    }

    protected override bool FindKeyHandle(ISession session, string keyId, bool privateKey, out IObjectHandle keyHandle, out byte[] ckaId)
    {
        // keyId values outside the listed cases give a null ckaId. The search still runs, but this
        // method then returns false even if a key is found.
        ckaId = GetCkaIdFromKeyId(keyId);
        keyHandle = FindOneObject(session, GetKeySearchTemplate(session, ckaId, privateKey), privateKey ? "private key" : "public key", true);
        return keyHandle != null && ckaId != null;
    }

    private byte[]? GetCkaIdFromKeyId(string keyId)
    {
        byte[]? ckaId = null;

        switch (keyId)
        {
            case AvailableKeyIds.AuthenticationKey1:
            case AvailableKeyIds.AuthenticationKey2:
            case AvailableKeyIds.AuthenticationKey3:
            case AvailableKeyIds.AuthenticationExtraKey:
                // All authentication key ids map to the same one-byte CKA_ID, so they all resolve
                // to the same key.
                ckaId = [(byte)'B']; // return the id that corresponds with an authentication certificate
                break;
            case AvailableKeyIds.SignatureKey1:
            case AvailableKeyIds.SignatureKey2:
            case AvailableKeyIds.SignatureKey3:
            case AvailableKeyIds.SignatureExtraKey:
                // All signature key ids share one CKA_ID, separate from the one used for
                // authentication keys.
                ckaId = [(byte)'#']; // return the id that corresponds with a signature certificate
                break;
        }

        return ckaId;
    }
}
