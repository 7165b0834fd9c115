/*
 * Runs the main page. RefreshAsync first passes the server start-up checks in StartAsync
 * (configuration, version, messages), retrying on each refresh until one succeeds. It then reads
 * the connected cards into TokenInfo objects with their certificates and server statuses, and
 * keeps one card active. After that it shows unseen messages once, or else asks the server what
 * waits for the active card and navigates to registration or authentication. Every failure goes
 * through Stop, which sets the message state the page shows, and card events and messenger
 * requests reach the same state through the constructor's handlers.
 */
using System.Security.Cryptography.X509Certificates;
using AuthenticationClient.Helpers;
using AuthenticationClient.Helpers.Messages;
using AuthenticationClient.Models;
using AuthenticationClient.Services;
using AuthenticationClient.Views.Authentication;
using AuthenticationClient.Views.Messages;
using AuthenticationClient.Views.RegisterCard;
using AuthenticationClient.Views.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Common.Api;
using Common.Helpers;
using Common.Models;
using Common.Models.Api;
using Common.Services;
using Microsoft.Extensions.Logging;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Models.Messages.Internal;
using Tokens.Services;

namespace AuthenticationClient.ViewModels;

/// <summary>
/// The main page: at start the configuration, the version check and the messages; then the cards,
/// their certificates with the server's statuses, and what waits on the server for them (a
/// registration or an authentication), each leading to its page.
/// </summary>
public partial class MainViewModel : BaseViewModel
{
    private readonly IConfigurationService configurationService;
    private readonly ICardManagementService cardManagementService;
    private readonly ICertificateService certificateService;
    private readonly IAuthenticationService authenticationService;
    private readonly IPreferencesService preferencesService;
    private readonly ILogger logger;
    /// <summary>
    /// Messages fetched by a successful StartAsync; they stay null until then.
    /// </summary>
    private List<UserMessage>? userMessages;
    /// <summary>
    /// Once true it stays true, so the start-up checks are not repeated on later refreshes.
    /// </summary>
    private bool serverReady;
    /// <summary>
    /// Set the first time ShowMessagesAsync gets past its checks, so messages are considered only
    /// once per instance.
    /// </summary>
    private bool messagesShown;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasActiveToken))]
    private TokenInfo? activeTokenInfo;

    [ObservableProperty]
    private List<TokenInfo> connectedTokens = new();

    [ObservableProperty]
    private List<CredentialInfo> tokenContent = new();

    [ObservableProperty]
    private GenericMessageState currentMessageState;

    [ObservableProperty]
    private string currentMessageStateFooterText = string.Empty;

    public bool HasActiveToken => ActiveTokenInfo != null;

    public MainViewModel(IConfigurationService configurationService, ICardManagementService cardManagementService, ICertificateService certificateService,
        IAuthenticationService authenticationService, IPreferencesService preferencesService, ILogger logger, IMenuService menuService) : base(menuService)
    {
        this.configurationService = configurationService;
        this.cardManagementService = cardManagementService;
        this.certificateService = certificateService;
        this.authenticationService = authenticationService;
        this.preferencesService = preferencesService;
        this.logger = logger;
        // The refresh is queued on the application's dispatcher instead of running inside the
        // event handler.
        cardManagementService.TokensChanged += (_, _) => Application.Current?.Dispatcher.Dispatch(async () => await RefreshAsync());
        // Weak registrations, so the messenger does not keep this view model alive. Other code can
        // set the active card, ask for it (the reply may be null), or look up a connected card by
        // serial number, getting null when none matches.
        WeakReferenceMessenger.Default.Register<MainViewModel, AppActiveTokenChangedMessage>(this, (recipient, message) => recipient.SetActiveToken(message.Value));
        WeakReferenceMessenger.Default.Register<MainViewModel, GetActiveTokenRequest>(this, (recipient, request) => request.Reply(recipient.ActiveTokenInfo!));
        WeakReferenceMessenger.Default.Register<MainViewModel, GetTokenRequest>(this, (recipient, request) =>
            request.Reply(recipient.ConnectedTokens.FirstOrDefault(token => token.TokenSerialNumber == request.TokenId)!));
    }

    /// <summary>
    /// Runs each time the main page appears: the cards and what waits for them; the start-up checks
    /// against the server until they have passed.
    /// </summary>
    public async Task OnAppearingAsync()
    {
        await RefreshAsync();
    }

    /// <summary>Configuration, version check and messages; false (and its state shown) when the server cannot be used.</summary>
    private async Task<bool> StartAsync()
    {
        try
        {
            var configuration = await configurationService.GetConfigurationAsync();
            // Fetch errors and validation errors map to different states; each Stop returns false,
            // so the method ends there.
            if (configuration.ResultCode is GetConfigurationResultCode.ErrorOccurred or GetConfigurationResultCode.GetNotOk)
            {
                return Stop(GenericMessageState.AppCantGetConfiguration);
            }
            if (configuration.ResultCode == GetConfigurationResultCode.ValidateNotOk)
            {
                return Stop(GenericMessageState.AppCantValidateConfiguration);
            }

            // Runs only once the configuration was obtained. A failed check counts as an unknown
            // error, while a disallowed OS or app version each has its own state, with the OS
            // checked first.
            var version = await configurationService.CheckVersionInfoAsync();
            if (version.ResultCode != CheckVersionResultCode.CheckVersionSucceeded)
            {
                return Stop(GenericMessageState.UnknownError);
            }
            if (!version.AllowOsVersion)
            {
                return Stop(GenericMessageState.AppInvalidOsVersion);
            }
            if (!version.AllowAppVersion)
            {
                return Stop(GenericMessageState.AppInvalidAppVersion);
            }

            // Messages are kept only when every check above has passed.
            userMessages = await configurationService.GetMessagesAsync();
            return true;
        }
        catch (Exception ex)
        {
            return Stop(ex);
        }
    }

    private bool Stop(GenericMessageState state, string footer = "")
    {
        // Always returns false so callers can return Stop(...) directly; the default empty footer
        // clears any earlier one.
        CurrentMessageStateFooterText = footer;
        CurrentMessageState = state;
        return false;
    }

    private bool Stop(Exception ex)
    {
        logger.LogError(ex, "Main page: {message}", ex.Message);
        // Timeouts and connection errors show the server URL as the footer; any other exception
        // shows its message under UnknownError.
        var (reason, _, serverUrl) = ApiHandler.GetExceptionReason(ex);
        return reason switch
        {
            ApiHandler.ApiExceptionReason.Timeout => Stop(GenericMessageState.GenericServerTimeout, serverUrl),
            ApiHandler.ApiExceptionReason.ServerConnectError => Stop(GenericMessageState.GenericServerConnectError, serverUrl),
            _ => Stop(GenericMessageState.UnknownError, ex.Message)
        };
    }

    /// <summary>
    /// Reads the cards and shows the active one with its credentials; with the server ready, their
    /// statuses, then the messages and the pending requests.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // The || skips StartAsync once it has passed; cards are read even when it fails, so
            // they still appear without the server.
            serverReady = serverReady || await StartAsync();
            if (!cardManagementService.IsInitialized)
            {
                cardManagementService.Initialize();
            }
            // A null list leads to the missing-software state; an empty one leaves no active card
            // and ends in the missing-certificates state below.
            var tokens = cardManagementService.GetAvailableTokens(true);
            if (tokens == null)
            {
                ShowTokens(new());
                Stop(GenericMessageState.CardManagementMissingSoftware);
                return;
            }
            var infos = new List<TokenInfo>();
            foreach (var token in tokens)
            {
                infos.Add(await CreateTokenInfoAsync(token));
            }
            ShowTokens(infos);
            if (ActiveTokenInfo == null)
            {
                Stop(GenericMessageState.CardManagementMissingValidCertificates);
                return;
            }
            // Without the server, the state set by StartAsync stays visible and nothing after this
            // point runs.
            if (!serverReady)
            {
                return;
            }
            // Clears any earlier error once the cards and the server are both ready.
            Stop(GenericMessageState.None);
        }
        catch (Exception ex) when (ex is Tokens.Models.Exceptions.TokenException or Net.Pkcs11Interop.Common.Pkcs11Exception or PCSC.PCSCException)
        {
            // Card-library errors empty the list and show a read error; any other exception is
            // mapped by Stop(Exception).
            logger.LogError(ex, "Cards could not be read: {message}", ex.Message);
            ShowTokens(new());
            Stop(GenericMessageState.CardManagementCardReadError);
            return;
        }
        catch (Exception ex)
        {
            Stop(ex);
            return;
        }
        finally
        {
            // Busy ends here, but the returns above still skip the messages and pending requests
            // below.
            IsBusy = false;
        }

        // When messages are shown, the pending-request check waits for a later refresh.
        if (await ShowMessagesAsync())
        {
            return;
        }
        await CheckPendingRequestsAsync();
    }

    /// <summary>
    /// A card's certificates per PIN type (those for non-repudiation under the signature PIN, the
    /// others under the authentication PIN, as a card that serves both PIN types lists them all for
    /// each), their statuses from the server and the holder's name.
    /// </summary>
    private async Task<TokenInfo> CreateTokenInfoAsync(IToken token)
    {
        // On a card with both PIN types, a certificate with non-repudiation usage goes only under
        // the signature PIN, and one without it only under the authentication PIN, even when the
        // card lists every certificate for both types.
        var certificates = token.GetSupportedPINTypes().ToDictionary(pinType => pinType,
            pinType => token.GetCertificates(pinType).Where(certificate => IsSignatureCertificate(certificate) == (pinType == PinType.Signature)).ToList());
        // Deduplicated by thumbprint, so a certificate listed under two PIN types is checked only
        // once.
        var all = Distinct(certificates.Values.SelectMany(list => list));
        // Statuses are requested only when there are certificates and the server is ready,
        // otherwise they are empty; the display name comes from the first certificate's common
        // name.
        return new TokenInfo
        {
            Token = token,
            TokenSerialNumber = token.GetSerialNumber(),
            Certificates = certificates,
            CertificateStatuses = all.Count == 0 || !serverReady ? new() : await certificateService.CheckRevocationStatusAsync(all),
            PersonDisplayName = all.Count == 0 ? string.Empty : CertificateHelper.GetCommonName(all[0])
        };
    }

    /// <summary>
    /// A certificate without a key usage extension counts as an authentication certificate.
    /// </summary>
    private static bool IsSignatureCertificate(X509Certificate2 certificate) =>
        certificate.Extensions.OfType<X509KeyUsageExtension>().Any(usage => usage.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation));

    private static List<X509Certificate2> Distinct(IEnumerable<X509Certificate2> certificates) =>
        certificates.DistinctBy(certificate => certificate.Thumbprint).ToList();

    private static List<X509Certificate2> AllCertificates(TokenInfo tokenInfo) =>
        Distinct(tokenInfo.Certificates?.Values.SelectMany(list => list) ?? []);

    private void ShowTokens(List<TokenInfo> tokens)
    {
        ConnectedTokens = tokens;
        // Keeps the active card if one with the same serial number is still connected; otherwise
        // the first card with any certificate; otherwise none. For example, with card A holding no
        // certificates, card B holding one, and nothing active before, B becomes active.
        SetActiveToken(tokens.FirstOrDefault(token => token.TokenSerialNumber == ActiveTokenInfo?.TokenSerialNumber) ?? tokens.FirstOrDefault(token => AllCertificates(token).Count > 0));
    }

    /// <summary>Makes the card the active one and lists its credentials.</summary>
    public void SetActiveToken(TokenInfo? tokenInfo)
    {
        ActiveTokenInfo = tokenInfo;
        TokenContent = tokenInfo == null ? new() : AllCertificates(tokenInfo).Select(certificate =>
        {
            CertificateStatus? status = null;
            // Status keys are looked up as lowercase thumbprints while Thumbprint gives uppercase
            // hex, hence ToLower; a certificate without an entry gets a null status.
            tokenInfo.CertificateStatuses?.TryGetValue(certificate.Thumbprint.ToLower(), out status);
            return new CredentialInfo
            {
                SubjectName = CertificateHelper.GetCommonName(certificate),
                IssuerName = CertificateHelper.GetCommonNameAndIssuer(certificate).Issuer,
                PersonIdentifier = CertificateHelper.GetPersonIdentifier(certificate)!,
                Organisation = CertificateHelper.GetOrganizationName(certificate)!,
                CreatedDate = certificate.NotBefore,
                ExpireDate = certificate.NotAfter,
                Status = status!,
                Thumbprint = certificate.Thumbprint,
                Certificate = certificate
            };
        }).ToList();
    }

    /// <summary>The messages not hidden for the active card, once per start; true when they are shown.</summary>
    private async Task<bool> ShowMessagesAsync()
    {
        // With no messages, no active card, or an earlier run, this returns false and RefreshAsync
        // goes on to the pending requests.
        if (messagesShown || userMessages == null || userMessages.Count == 0 || ActiveTokenInfo == null)
        {
            return false;
        }
        // Set before filtering, so even when every message turns out hidden they are not filtered
        // again.
        messagesShown = true;
        // Filtering uses the card's serial number, so hidden messages are tracked per card.
        var unseen = await new UserMessageHelper(preferencesService).FilterMessagesAsync(ActiveTokenInfo.TokenSerialNumber, userMessages);
        if (unseen.Count == 0)
        {
            return false;
        }
        var parameters = new NavigationParameters(ShowMessagesPage.ActiveTokenInfoParameter, ActiveTokenInfo);
        parameters.AddParameter(ShowMessagesPage.UserMessagesParameter, unseen);
        await GotoPage(nameof(ShowMessagesPage), parameters.GetParameters());
        return true;
    }

    /// <summary>
    /// Asks the server what waits for the active card's credentials (with the autostart token of an
    /// app link, when there is one): unregistered certificates lead to their registration, a
    /// pending order to its authentication.
    /// </summary>
    public async Task CheckPendingRequestsAsync(string? autoStartToken = null)
    {
        if (ActiveTokenInfo == null)
        {
            return;
        }
        var certificates = AllCertificates(ActiveTokenInfo);
        CheckPendingRequestsResult result;
        try
        {
            // The server receives the credential id of each distinct certificate; a missing
            // autostart token is sent as an empty string.
            result = await authenticationService.CheckPendingRequestsAsync(autoStartToken ?? string.Empty, certificates.Select(CertHelper.GetCredentialId).ToList(), CancellationToken.None);
        }
        catch (Exception ex)
        {
            Stop(ex);
            return;
        }
        logger.LogDebug("Pending requests: {result}", result.Result);
        switch (result.Result)
        {
            // Ids the server names are mapped back to the card's certificates, and ids matching
            // none are dropped; a MissingCredential result with no ids does nothing.
            case AuthenticationSessionResult.MissingCredential when result.MissingCredentialIds.Count > 0:
                var registration = new CertificateRegistrationInfo
                {
                    UnregisteredCertificates = result.MissingCredentialIds.Select(id => CertHelper.FindByCredentialId(certificates, id)).OfType<X509Certificate2>().ToList()
                };
                var registerParameters = new NavigationParameters(RegisterCardPage.ActiveTokenInfoParameter, ActiveTokenInfo);
                registerParameters.AddParameter(RegisterCardPage.UnregisteredCertificatesParameter, new List<CertificateRegistrationInfo> { registration });
                await GotoPage(nameof(RegisterCardPage), registerParameters.GetParameters());
                break;
            case AuthenticationSessionResult.SessionExists:
                // Orders the first allowed credential found on the card; when none is found, the
                // card's first certificate is used.
                var ordered = authenticationService.GetAuthRequestAllowedCredentialIds().Select(id => CertHelper.FindByCredentialId(certificates, id)).OfType<X509Certificate2>().FirstOrDefault()
                    ?? certificates.First();
                var authenticationParameters = new NavigationParameters(AuthenticationPage.ActiveTokenInfoParameter, ActiveTokenInfo);
                authenticationParameters.AddParameter(AuthenticationPage.OrderedCertificateParameter, ordered);
                await GotoPage(nameof(AuthenticationPage), authenticationParameters.GetParameters());
                break;
            case AuthenticationSessionResult.RevokedCredential:
            // Revoked or unknown-status credentials show the authentication failure; results not
            // listed here leave the page as it is.
            case AuthenticationSessionResult.UnknownRevocationStatus:
                Stop(GenericMessageState.AuthFailed);
                break;
            case AuthenticationSessionResult.CredentialConflict:
            case AuthenticationSessionResult.ErrorOccurred:
                Stop(GenericMessageState.UnknownError);
                break;
        }
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        // The active card may be null here; the settings page receives it together with all
        // connected cards.
        var parameters = new NavigationParameters(SettingsPage.ActiveTokenInfoParameter, ActiveTokenInfo!);
        parameters.AddParameter(SettingsPage.ConnectedTokensParameter, ConnectedTokens);
        await GotoPage(nameof(SettingsPage), parameters.GetParameters());
    }
}
