/*
 * Drives card certificate registration: the user enters a signature PIN, and its length is checked
 * against bounds loaded from preferences. AuthenticateAsync logs in to the active token with that
 * PIN, and on success opens a processing page that shares this view model. It then checks the
 * network and activates each pending unregistered certificate through the enrollment service. The
 * message state chosen along the way sets the primary button's text and command through
 * SetMessageState. InitializeAsync resets the flow; it runs at construction, on new query
 * attributes, and from the restart and reset commands.
 */
using AuthenticationClient.Helpers;
using AuthenticationClient.Models;
using AuthenticationClient.Resources.Languages;
using AuthenticationClient.Services;
using AuthenticationClient.Views.RegisterCard;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Common.Models;
using Common.Services;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;
using Tokens.Models;

namespace AuthenticationClient.ViewModels
{
    public partial class RegisterCardViewModel : BaseViewModel, IQueryAttributable
    {
        private readonly IConfigurationService configurationService;
        private readonly IPreferencesService preferencesService;
        private readonly ICertificateService certificateService;
        private readonly IEnrollmentService enrollmentService;
        private readonly ILogger logger;
        /// <summary>
        /// Root of the linked tokens created for each certificate activation in
        /// RegisterCertificatesAsync.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new();
        [ObservableProperty]
        public uint minPinLength;
        [ObservableProperty]
        public uint maxPinLength;
        [ObservableProperty]
        SecureString pinCodeEntryValue = new();
        [ObservableProperty]
        string pinCodeEntryTextValue = string.Empty;


        /// <summary>
        /// True for every message state except None; the attributes on currentMessageState raise
        /// change notifications for both this and IsMessageViewHidden.
        /// </summary>
        public bool IsMessageViewVisible
        {
            get { return CurrentMessageState != GenericMessageState.None; }
        }
        public bool IsMessageViewHidden
        {
            get { return !IsMessageViewVisible; }
        }

        [ObservableProperty]
        private TokenInfo activeTokenInfo;
        [ObservableProperty]
        private List<CertificateRegistrationInfo> pendingRegistrations;
        [ObservableProperty]
        private string pinErrorMessage = string.Empty;
        /// <summary>
        /// Raising CanExecuteChanged here matters because CanAuthenticate returns exactly this
        /// flag, so the authenticate button enables and disables with it.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AuthenticateCommand))]
        private bool isPinCodeTextLengthValid;
        [ObservableProperty]
        private bool pinHasErrors;
        [ObservableProperty]
        private string primaryButtonText = string.Empty;
        /// <summary>
        /// Swapped by SetMessageState, so one button runs authenticate, restart or reset depending
        /// on the current state.
        /// </summary>
        [ObservableProperty]
        private IRelayCommand primaryButtonCommand;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMessageViewVisible)), NotifyPropertyChangedFor(nameof(IsMessageViewHidden))]
        private GenericMessageState currentMessageState;
        [ObservableProperty]
        private string currentMessageStateFooterText;
        [ObservableProperty]
        private string processingErrorTitle;
        [ObservableProperty]
        private string processingErrorText;
        [ObservableProperty]
        private string processingErrorFooterText;

        public RegisterCardViewModel(
            IConfigurationService configurationService,
            IPreferencesService preferencesService,
            ICertificateService certificateService,
            IEnrollmentService enrollmentService,
            ILogger logger,
            IMenuService menuService) : base(menuService)
        {
            this.configurationService = configurationService;
            this.preferencesService = preferencesService;
            this.certificateService = certificateService;
            this.enrollmentService = enrollmentService;
            this.logger = logger;
            // The initialization task is discarded, so the constructor returns before the PIN
            // lengths are loaded and the start state is set.
            _ = Task.Run(async () => await InitializeAsync());
        }

        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            // An empty query is ignored; otherwise both keys are read, and the as casts give null
            // for a value of another type, then the flow is reset.
            if (query.Count != 0)
            {
                ActiveTokenInfo = query["activeTokenInfo"] as TokenInfo;
                PendingRegistrations = query["unregCert"] as List<CertificateRegistrationInfo>;
                _ = Task.Run(async () => await InitializeAsync());
            }
        }

        [RelayCommand]
        public async Task PinCodeTextChangedAsync()
        {
            // With bounds 4 and 8, typing a fifth digit after "1234" keeps this true, while a
            // ninth digit makes it false.
            IsPinCodeTextLengthValid = IsPinCodeValidLength();
        }

        [RelayCommand(CanExecute = nameof(CanAuthenticate))]
        private async Task AuthenticateAsync()
        {
            // Checked again because the method can be reached through the command without going
            // through CanExecute.
            if (!CanAuthenticate())
            {
                return;
            }
            TokenHelper tokenHelper = new TokenHelper(activeTokenInfo.Token, logger);

            try
            {
                string loginResult = tokenHelper.LoginToToken(PinType.Signature, pinCodeEntryValue);
                // Only a null result leads on to registration; any non-null result, even an empty
                // one, returns below after the blocked-PIN check.
                PinErrorMessage = string.IsNullOrEmpty(loginResult) ? string.Empty : loginResult;
                PinHasErrors = !string.IsNullOrEmpty(PinErrorMessage);
                // Both PIN holders are cleared before the branch, so the entered PIN is dropped
                // whether or not login succeeded.
                PinCodeEntryValue.Clear();
                PinCodeEntryTextValue = string.Empty;
                if (loginResult != null)
                {
                    // A failed login that leaves the signature PIN blocked sends the user to the
                    // unblock page with the same token info.
                    if (activeTokenInfo.Token.IsPinBlocked(PinType.Signature))
                    {
                        var parameters = new NavigationParameters("activeTokenInfo", activeTokenInfo);
                        await GotoPage(nameof(Views.UnblockPin1Page), parameters.GetParameters());
                    }
                    return;
                }
                else
                {
                    IsBusy = true;

                    SetMessageState(GenericMessageState.None);
                    await Shell.Current.Navigation.PushAsync(new RegisterCardProcessingPage(this));
                    // Checked after the processing page is pushed, so the no-network state and its
                    // restart button are set while that page is showing.
                    if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
                    {
                        IsBusy = false;
                        SetMessageState(GenericMessageState.GenericNoNetworkConnection);
                        return;
                    }
                    bool status = await RegisterCertificatesAsync();
                    IsBusy = false;
                    if (status)
                    {
                        // Success returns to the root page; on failure the processing page stays
                        // with the RegFailed state.
                        await Shell.Current.Navigation.PopToRootAsync();
                    }
                    else
                    {
                        SetMessageState(GenericMessageState.RegFailed);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while performing registration: {msg}", ex.Message);
                // The RegFailedException state gets the reset button, which reinitializes without
                // leaving the processing page.
                SetMessageState(GenericMessageState.RegFailedException);
            }
            finally
            {
                // Runs after every path, including the early returns: it logs out of the token and
                // clears the length flag, so authenticate stays disabled until the PIN text
                // changes again.
                IsBusy = false;
                tokenHelper.LogoutFromToken();
                IsPinCodeTextLengthValid = false;
            }
        }

        private bool CanAuthenticate()
        {
            return IsPinCodeTextLengthValid;
        }

        [RelayCommand]
        private async Task RestartFlowAsync()
        {
            // Resets the state first, then pops the processing page back to PIN entry.
            await InitializeAsync();
            await Shell.Current.Navigation.PopAsync();
        }

        [RelayCommand]
        private async Task ResetRegistrationAsync()
        {
            await InitializeAsync();
        }

        public async Task InitializeAsync()
        {
            (MinPinLength, MaxPinLength) = await preferencesService.GetPinCodeLengthsAsync();
            // Clears any PIN error and busy state left by an earlier attempt before showing the
            // start message.
            PinHasErrors = false;

            IsPinCodeTextLengthValid = false;
            IsBusy = false;

            SetMessageState(GenericMessageState.RegCardStart);
        }

        private async Task<bool> RegisterCertificatesAsync()
        {
            logger.LogDebug("Attempting to register the certificates");
            List<EnrollmentRegisterResult> activationResults = new List<EnrollmentRegisterResult>();

            // Registrations with a null certificate list are skipped; each certificate gets its
            // own signature helper tied to the active token.
            foreach (var registration in pendingRegistrations)
            {
                if (registration.UnregisteredCertificates is not null)
                {
                    foreach (var cert in registration.UnregisteredCertificates)
                    {
                        logger.LogDebug("Registering certificate: {cert}", cert.Subject);
                        TokenSignatureHelper signatureHelper = new TokenSignatureHelper(activeTokenInfo.Token, cert);
                        // Linked to the shared source, so cancelling that source stops every
                        // activation started from this view model; the link is released after each.
                        using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationTokenSource.Token);
                        var result = await enrollmentService.ActivateCertificateAsync(cert, signatureHelper, linkedTokenSource.Token);
                        logger.LogDebug("Activation result: {result}", result.ToString());
                        activationResults.Add(result);
                    }
                }
            }

            // Results of failed, successful and failed give true, since one activation is enough;
            // with no certificates to activate the list is empty and the result is false.
            return activationResults.Any(result => result == EnrollmentRegisterResult.ActivationSuccessful);
        }

        private bool IsPinCodeValidLength()
        {
            // Both bounds are inclusive: with 4 and 8, lengths 3 and 9 fail, while 4 and 8 pass.
            return PinCodeEntryTextValue.Length >= minPinLength && PinCodeEntryTextValue.Length <= maxPinLength;
        }
        private void SetMessageState(GenericMessageState messageState, string messageFooter = "")
        {
            // An empty footer leaves the previous footer text in place rather than clearing it.
            if (!string.IsNullOrEmpty(messageFooter))
            {
                CurrentMessageStateFooterText = messageFooter;
            }
            CurrentMessageState = messageState;
            // States without a case here keep whatever button text and command were set before.
            switch (messageState)
            {
                // None and RegCardStart share the authenticate button, so clearing the message
                // also restores PIN entry.
                case GenericMessageState.None:
                case GenericMessageState.RegCardStart:
                    PrimaryButtonText = Resources.Languages.App.Authentication_Authenticate;
                    PrimaryButtonCommand = AuthenticateCommand;
                    break;
                case GenericMessageState.GenericNoNetworkConnection:
                    PrimaryButtonText = Resources.Languages.App.Common_NoNetworkConnection_Button;
                    // Restart reinitializes and pops the processing page, returning to PIN entry.
                    PrimaryButtonCommand = RestartFlowCommand;
                    break;
                case GenericMessageState.RegFailed:
                    PrimaryButtonText = Resources.Languages.App.Registration_Failed_ButtonText;
                    PrimaryButtonCommand = RestartFlowCommand;
                    break;
                case GenericMessageState.RegFailedException:
                    PrimaryButtonText = Resources.Languages.App.Registration_Failed_ButtonText;
                    PrimaryButtonCommand = ResetRegistrationCommand;
                    break;
            }
        }
    }
}
