/*
 * Drives the PIN page for a pending authentication or signing order. ApplyQueryAttributes takes
 * the active card and the ordered certificate from navigation and starts InitializeAsync, which
 * reads the PIN lengths and the order's organization and message, and picks the PIN type. Text
 * changes enable AuthenticateCommand according to PIN length. AuthenticateAsync logs in to the
 * card, hands a card-backed signature helper to the authentication service and shows the result,
 * while SetMessageState switches the primary button between authenticating and returning to the
 * root page.
 */
using System.Security.Cryptography.X509Certificates;
using AuthenticationClient.Helpers;
using AuthenticationClient.Services;
using AuthenticationClient.Views;
using AuthenticationClient.Views.Authentication;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Common.Models;
using Common.Models.Fido2;
using Common.Services;
using Microsoft.Extensions.Logging;
using Tokens.Models;
using Lang = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.ViewModels;

/// <summary>
/// An order waiting on the server for the active card: shows who asks and their message (the
/// oobauth or oobsign extension), takes the PIN, signs the assertion on the card and completes the
/// order; or cancels it.
/// </summary>
public partial class AuthenticationViewModel : BaseViewModel, IQueryAttributable
{
    private readonly IAuthenticationService authenticationService;
    private readonly IPreferencesService preferencesService;
    private readonly ILogger logger;
    /// <summary>
    /// The certificate whose credential the order asks for; AuthenticateAsync does nothing while it
    /// or the active card is null.
    /// </summary>
    private X509Certificate2? orderedCertificate;
    /// <summary>
    /// Chosen by InitializeAsync and used for the login, the blocked-PIN check and the signing
    /// alike.
    /// </summary>
    private PinType pinType = PinType.Authentication;

    [ObservableProperty] private TokenInfo? activeTokenInfo;
    [ObservableProperty] private uint minPinLength;
    [ObservableProperty] private uint maxPinLength;
    [ObservableProperty] private SecureString pinCodeEntryValue = new();
    [ObservableProperty] private string pinCodeEntryTextValue = string.Empty;
    [ObservableProperty] private string pinErrorMessage = string.Empty;
    [ObservableProperty] private bool pinHasErrors;
    [ObservableProperty] private bool isPinCodeEntryEnabled;
    /// <summary>
    /// Changing it re-evaluates AuthenticateCommand's CanExecute, so the button follows the PIN
    /// length.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AuthenticateCommand))] private bool isPinCodeTextLengthValid;
    [ObservableProperty] private string authSignOrganizationHeader = string.Empty;
    [ObservableProperty] private string authSignOrganizationText = string.Empty;
    [ObservableProperty] private string authSignMessageHeader = string.Empty;
    [ObservableProperty] private string authSignMessageText = string.Empty;
    [ObservableProperty] private string primaryButtonText = string.Empty;
    [ObservableProperty] private IRelayCommand? primaryButtonCommand;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMessageViewHidden))] private GenericMessageState currentMessageState;
    [ObservableProperty] private string currentMessageStateFooterText = string.Empty;

    public bool IsMessageViewHidden => CurrentMessageState == GenericMessageState.None;

    public AuthenticationViewModel(IAuthenticationService authenticationService, IPreferencesService preferencesService, ILogger logger, IMenuService menuService) : base(menuService)
    {
        this.authenticationService = authenticationService;
        this.preferencesService = preferencesService;
        this.logger = logger;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // An empty query is ignored; otherwise both keys are read with the indexer, and an object
        // of another type becomes null through the as casts.
        if (query.Count != 0)
        {
            ActiveTokenInfo = query[AuthenticationPage.ActiveTokenInfoParameter] as TokenInfo;
            orderedCertificate = query[AuthenticationPage.OrderedCertificateParameter] as X509Certificate2;
            // Started without awaiting, so ApplyQueryAttributes returns before the texts are
            // filled in.
            _ = InitializeAsync();
        }
    }

    /// <summary>The order's texts and the PIN it takes: the signature PIN for oobsign, else the authentication PIN.</summary>
    public async Task InitializeAsync()
    {
        (MinPinLength, MaxPinLength) = await preferencesService.GetPinCodeLengthsAsync();
        // With no oobauth or oobsign request, the authentication PIN is used and the organization
        // and message stay empty.
        var request = authenticationService.GetAuthSessionExtensions().OfType<OobAuthSignExtensionRequest>().FirstOrDefault();
        pinType = request is OobSignExtensionRequest ? PinType.Signature : PinType.Authentication;
        AuthSignOrganizationHeader = request is OobSignExtensionRequest ? Lang.Authentication_SignOrganizationHeader : Lang.Authentication_AuthOrganizationHeader;
        AuthSignOrganizationText = request?.Organization ?? string.Empty;
        AuthSignMessageHeader = Lang.Authentication_MessageHeader;
        AuthSignMessageText = request?.Message ?? string.Empty;
        PinErrorMessage = string.Empty;
        PinHasErrors = false;
        IsPinCodeTextLengthValid = false;
        IsBusy = false;
        // Also sets the primary button to Authenticate.
        SetMessageState(GenericMessageState.None);
    }

    [RelayCommand]
    private void PinCodeTextChanged()
    {
        // Both bounds are inclusive: with lengths 6 and 8, five digits are too short, six to eight
        // pass, and nine are too long.
        IsPinCodeTextLengthValid = PinCodeEntryTextValue.Length >= MinPinLength && PinCodeEntryTextValue.Length <= MaxPinLength;
    }

    private bool CanAuthenticate() => IsPinCodeTextLengthValid;

    [RelayCommand(CanExecute = nameof(CanAuthenticate))]
    private async Task AuthenticateAsync()
    {
        // Repeats the CanExecute test and stops when the card or the ordered certificate is
        // missing.
        if (!CanAuthenticate() || ActiveTokenInfo == null || orderedCertificate == null)
        {
            return;
        }
        var tokenHelper = new TokenHelper(ActiveTokenInfo.Token, logger);
        try
        {
            // A null result means the PIN was accepted; any returned text is the error shown under
            // the entry.
            var loginResult = tokenHelper.LoginToToken(pinType, PinCodeEntryValue);
            PinErrorMessage = loginResult ?? string.Empty;
            PinHasErrors = loginResult != null;
            // The PIN is wiped right after the login attempt, whether it succeeded or not.
            PinCodeEntryValue.Clear();
            PinCodeEntryTextValue = string.Empty;
            if (loginResult != null)
            {
                // If the wrong PIN has blocked the card, the user is sent to unblock it; otherwise
                // they stay on the page to retry.
                if (ActiveTokenInfo.Token.IsPinBlocked(pinType))
                {
                    await GotoPage(nameof(UnblockPin1Page), new NavigationParameters(UnblockPin1Page.ActiveTokenInfoParameter, ActiveTokenInfo).GetParameters());
                }
                return;
            }

            IsBusy = true;
            await Shell.Current.GoToAsync(nameof(AuthenticationProcessingPage));
            // The helper signs on the card under the same PIN type the login used, while the login
            // stays open until the finally block logs out.
            var result = await authenticationService.CompleteAuthRequestAsync(orderedCertificate, new TokenSignatureHelper(ActiveTokenInfo.Token, orderedCertificate, pinType), CancellationToken.None);
            logger.LogDebug("Authentication result: {result}", result);
            IsBusy = false;
            switch (result)
            {
                case AuthenticationSessionResult.SessionCompleted:
                    await NavigatePopToRootAsync();
                    break;
                case AuthenticationSessionResult.RevokedCredential:
                    SetMessageState(GenericMessageState.AuthInvalidLoa);
                    break;
                default:
                    // A failed signing order gets its own message; any other result shows the
                    // authentication failure.
                    SetMessageState(pinType == PinType.Signature ? GenericMessageState.AuthOrSignFailed : GenericMessageState.AuthFailed);
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Authentication failed: {message}", ex.Message);
            IsBusy = false;
            // An exception shows the authentication failure whatever the PIN type.
            SetMessageState(GenericMessageState.AuthFailed);
        }
        finally
        {
            // Runs even when the login failed; resetting the length flag disables the command
            // until a PIN is typed again.
            tokenHelper.LogoutFromToken();
            IsPinCodeTextLengthValid = false;
        }
    }

    [RelayCommand]
    private async Task CancelProcessingAsync()
    {
        // Cancels the order on the server before returning to the root page.
        await authenticationService.CancelAuthRequestAsync();
        await NavigatePopToRootAsync();
    }

    private void SetMessageState(GenericMessageState state)
    {
        // Any state other than None turns the primary button into Done, which returns to the root
        // page.
        CurrentMessageState = state;
        if (state == GenericMessageState.None)
        {
            PrimaryButtonText = Lang.Authentication_Authenticate;
            PrimaryButtonCommand = AuthenticateCommand;
        }
        else
        {
            PrimaryButtonText = Lang.Authentication_Done;
            PrimaryButtonCommand = ReturnToRootPageCommand;
        }
    }

    [RelayCommand]
    private async Task ReturnToRootPageAsync()
    {
        await NavigatePopToRootAsync();
    }
}
