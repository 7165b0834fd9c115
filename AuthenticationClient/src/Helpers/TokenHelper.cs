using Common.Models;
using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.Common;
using Tokens.Implementations;
using Tokens.Models;
using Lang = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Helpers;

/// <summary>
/// PIN work on one card. Each call maps the card's PKCS#11 result to the text the app shows: null
/// means success.
/// </summary>
public class TokenHelper
{
    private readonly IToken token;
    private readonly ILogger logger;
    private readonly HashSet<PinType> loggedIn = new();

    public TokenHelper(IToken token, ILogger logger)
    {
        this.token = token;
        this.logger = logger;
    }

    public string? LoginToToken(PinType pinType, SecureString pin)
    {
        try
        {
            token.Login(pinType, pin);
            loggedIn.Add(pinType);
            return null;
        }
        catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
        {
            loggedIn.Add(pinType);
            return null;
        }
        catch (Pkcs11Exception ex)
        {
            logger.LogError("Login failed: {result}", ex.RV);
            return ex.RV switch
            {
                CKR.CKR_PIN_INCORRECT => token.IsPinFinalTry(pinType) ? Lang.Pin_WrongFinalTry : Lang.Pin_Wrong,
                CKR.CKR_PIN_LOCKED => Lang.Pin_Locked,
                CKR.CKR_PIN_LEN_RANGE => Lang.Pin_BadLength,
                _ => Lang.Card_UnexpectedError
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Login failed: {message}", ex.Message);
            return Lang.Card_UnexpectedError;
        }
    }

    public string? ChangePin(PinType pinType, SecureString currentPin, SecureString newPin)
    {
        try
        {
            token.ChangePIN(pinType, currentPin, newPin);
            return null;
        }
        catch (Pkcs11Exception ex)
        {
            logger.LogError("Change PIN failed: {result}", ex.RV);
            return ex.RV switch
            {
                CKR.CKR_PIN_INCORRECT => Lang.Pin_Wrong,
                CKR.CKR_PIN_LOCKED => Lang.Pin_Locked,
                CKR.CKR_PIN_INVALID or CKR.CKR_PIN_LEN_RANGE => Lang.Pin_NewInvalid,
                _ => Lang.Card_UnexpectedError
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Change PIN failed: {message}", ex.Message);
            return Lang.Card_UnexpectedError;
        }
    }

    /// <summary>
    /// Sets a new PIN with the PUK. The second value tells that the card could not say whether the
    /// PUK or the new PIN was refused: that text is shown apart from the PUK field. With
    /// throwOnError the card's error is thrown instead.
    /// </summary>
    public (string? StatusText, bool HasWarnings) UnlockPin(PinType pinType, SecureString newPin, SecureString puk, bool throwOnError)
    {
        try
        {
            token.UnblockPIN(pinType, newPin, puk);
            return (null, false);
        }
        catch (Pkcs11Exception ex) when (!throwOnError)
        {
            logger.LogError("Unblock PIN failed: {result}", ex.RV);
            return ex.RV switch
            {
                CKR.CKR_PIN_INCORRECT => (token.GetTokenFlags(pinType).SoPinFinalTry ? Lang.Puk_WrongFinalTry : Lang.Puk_Wrong, false),
                CKR.CKR_PIN_INVALID => (Lang.Unblock_PIN1_Invalid_PUK_Or_PIN, true),
                CKR.CKR_PIN_LOCKED => (Lang.Puk_Locked, false),
                CKR.CKR_PIN_LEN_RANGE => (Lang.Puk_BadLength, false),
                _ => (Lang.Card_UnexpectedError, false)
            };
        }
    }

    /// <summary>Logs out every PIN type this helper logged in; a failure is only logged.</summary>
    public void LogoutFromToken()
    {
        foreach (var pinType in loggedIn)
        {
            try
            {
                token.Logout(pinType);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Logout failed: {message}", ex.Message);
            }
        }
        loggedIn.Clear();
    }
}
