/*
 * Drives the screen for changing a token's authentication PIN. Text-change commands recompute
 * three validity flags, and each flag refreshes whether ExecutePinChangeCommand can run.
 * ExecutePinChangeAsync logs in to the token with the current PIN, then changes it, and navigates
 * to a confirmation page or, if the PIN got blocked, to the unblock page. InitializeAsync loads
 * the PIN length limits, builds the help text and resets the flags and errors. It runs from the
 * constructor and again whenever query attributes supply a token.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AuthenticationClient.Helpers;
using AuthenticationClient.Models;
using AuthenticationClient.Resources.Languages;
using AuthenticationClient.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Common.Helpers;
using Common.Models;
using Common.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Tokens.Models;

namespace AuthenticationClient.ViewModels;

public partial class ChangePin1ViewModel : BaseViewModel, IQueryAttributable
{
    private readonly ILogger logger;
    private readonly IPreferencesService preferencesService;

    /// <summary>
    /// Inclusive length bounds loaded by InitializeAsync; until that finishes they stay zero.
    /// </summary>
    [ObservableProperty] public uint minPinLength;
    [ObservableProperty] public uint maxPinLength;

    [ObservableProperty] private TokenInfo activeTokenInfo = default!;

    /// <summary>
    /// ExecutePinChangeCommand can run only when all three of these flags are true.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ExecutePinChangeCommand))] private bool isPinCodeTextLengthValid;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ExecutePinChangeCommand))] private bool isNewPinCodeTextValid;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ExecutePinChangeCommand))] private bool isConfirmPinCodeTextValid;

    [ObservableProperty] private bool pinHasErrors;
    [ObservableProperty] private bool newPinHasErrors;

    [ObservableProperty] private bool isPopoverViewVisible;

    /// <summary>
    /// The SecureString values go to the token calls and the digit and equality checks; the
    /// matching text strings below are used only for length checks.
    /// </summary>
    [ObservableProperty] private SecureString pinCodeEntryValue = new ();
    [ObservableProperty] private SecureString newPinCodeEntryValue = new ();
    [ObservableProperty] private SecureString confirmPinCodeEntryValue = new ();

    [ObservableProperty] private string pinCodeEntryTextValue = string.Empty;
    [ObservableProperty] private string newPinCodeEntryTextValue = string.Empty;
    [ObservableProperty] private string confirmPinCodeEntryTextValue = string.Empty;

    [ObservableProperty] private string pinErrorMessage = string.Empty;
    [ObservableProperty] private string newPinErrorMessage = string.Empty;

    [ObservableProperty] private string changePinHelpText = string.Empty;


    public ChangePin1ViewModel(IPreferencesService preferencesService, ILogger logger, IMenuService menuService) : base(menuService)
    {
        this.preferencesService = preferencesService;
        this.logger = logger;
        // Started without awaiting, so the length limits may still be zero while the first input
        // is validated.
        _ = Task.Run(async () => await InitializeAsync());
    }

    [RelayCommand]
    public void PinCodeTextChanged()
    {
        IsPinCodeTextLengthValid = IsPinCodeLengthValid();
    }

    [RelayCommand]
    public void ValidateNewPinCode()
    {
        // The confirm flag also depends on the new PIN's validity, so editing the new PIN after
        // the confirmation re-evaluates it too.
        IsNewPinCodeTextValid = IsNewPinCodeValid();
        ValidateConfirmPinCode();
    }

    [RelayCommand]
    public void ValidateConfirmPinCode()
    {
        IsConfirmPinCodeTextValid = IsConfirmPinCodeValid();
    }

    [RelayCommand(CanExecute = nameof(CanExecutePinChange))]
    public async Task ExecutePinChangeAsync()
    {
        // Repeats the can-execute check in case the method is called directly rather than through
        // the command.
        if (!CanExecutePinChange()) return;

        var tokenHelper = new TokenHelper(activeTokenInfo.Token, logger);

        try
        {
            // Validate current PIN
            var errorMessage = tokenHelper.LoginToToken(PinType.Authentication, PinCodeEntryValue);
            // An empty or null message clears the error display, but only a null result counts as
            // a successful login below.
            PinErrorMessage = string.IsNullOrEmpty(errorMessage) ? string.Empty : errorMessage;
            PinHasErrors = !string.IsNullOrEmpty(PinErrorMessage);

            if (errorMessage != null)
            {
                logger.LogError("Login unsuccessful: {ErrorMessage}", errorMessage);

                // A wrong PIN can block the token; in that case the user goes straight to the
                // unblock page with the same token info.
                if (activeTokenInfo.Token.IsPinBlocked(PinType.Authentication))
                {
                    var navigationParameters = new NavigationParameters("activeTokenInfo", activeTokenInfo);
                    await GotoPage("UnblockPin1Page", navigationParameters.GetParameters(), false);
                }
                return;
            }

            // Change the PIN
            var cardReturnValue = tokenHelper.ChangePin(PinType.Authentication, PinCodeEntryValue, NewPinCodeEntryValue);
            NewPinErrorMessage = string.IsNullOrEmpty(cardReturnValue) ? string.Empty : cardReturnValue;
            NewPinHasErrors = !string.IsNullOrEmpty(NewPinErrorMessage);

            if (cardReturnValue != null)
            {
                logger.LogError("Change PIN unsuccessful: {ErrorMessage}", cardReturnValue);
                return;
            }

            logger.LogDebug("PIN code changed");

            // Navigate to confirmation page
            await Shell.Current.GoToAsync("ChangePin1ConfirmationPage");

            // Entries are cleared only on success; on a failed attempt they remain so the user can
            // correct them.
            PinCodeEntryValue.Clear();
            NewPinCodeEntryValue.Clear();
            ConfirmPinCodeEntryValue.Clear();
            PinCodeEntryTextValue = string.Empty;
            NewPinCodeEntryTextValue = string.Empty;
            ConfirmPinCodeEntryTextValue = string.Empty;
        }
        finally
        {
            // Logs out on every exit path once the helper exists, including the early returns and
            // exceptions.
            tokenHelper.LogoutFromToken();
        }
    }

    public async Task InitializeAsync()
    {
        (MinPinLength, MaxPinLength) = await preferencesService.GetPinCodeLengthsAsync();

        // With min 4 and max 4 the single-length text is used; with min 4 and max 8 the text shows
        // both numbers.
        ChangePinHelpText = MinPinLength == MaxPinLength
            ? string.Format(Resources.Languages.App.Change_Pin_Code_HelpMinLength, MinPinLength)
            : string.Format(Resources.Languages.App.Change_Pin_Code_HelpMinAndMaxLength, MinPinLength, MaxPinLength);

        // InitializeAsync runs on a thread-pool task, so the bound properties are reset on the UI
        // dispatcher.
        await Application.Current!.Dispatcher.DispatchAsync(() =>
        {
            IsPopoverViewVisible = false;

            IsConfirmPinCodeTextValid = false;
            IsNewPinCodeTextValid = false;
            IsPinCodeTextLengthValid = false;

            PinHasErrors = false;
            PinErrorMessage = string.Empty;

            NewPinHasErrors = false;
            NewPinErrorMessage = string.Empty;
        });
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // An empty query leaves the current token and state untouched.
        if (query.Count == 0) return;

        ActiveTokenInfo = (query["activeTokenInfo"] as TokenInfo)!;

        // Reinitializing clears validation flags and errors left from a previous token.
        _ = Task.Run(async () => await InitializeAsync());
    }

    [RelayCommand]
    public async Task ReturnToRootPageAsync()
    {
        await Shell.Current.Navigation.PopToRootAsync();
    }

    [RelayCommand]
    public void ClosePopoverTap()
    {
        IsPopoverViewVisible = false;
    }

    [RelayCommand]
    public void OpenPopoverView()
    {
        IsPopoverViewVisible = true;
    }

    private bool IsPinCodeLengthValid()
    {
        // Bounds are inclusive: with 4 and 8, "123" fails, "1234" and "12345678" pass, "123456789"
        // fails; digits are not checked here.
        return PinCodeEntryTextValue.Length >= MinPinLength && PinCodeEntryTextValue.Length <= MaxPinLength;
    }

    private bool IsNewPinCodeValid()
    {
        var newPinCodeContainsOnlyNumbers = NewPinCodeEntryValue.SecureStringContainsOnly(SecureStringHelper.NumericalCharacters);
        var validLength = NewPinCodeEntryTextValue.Length >= MinPinLength && NewPinCodeEntryTextValue.Length <= MaxPinLength;

        // Both the length and the digits-only test must hold.
        return validLength & newPinCodeContainsOnlyNumbers;
    }

    private bool IsConfirmPinCodeValid()
    {
        // Reads the stored new-PIN flag, so ValidateNewPinCode sets that flag before calling this
        // check.
        return NewPinCodeEntryValue.IsSecureStringEqual(ConfirmPinCodeEntryValue) && IsNewPinCodeTextValid;
    }

    private bool CanExecutePinChange()
    {
        return IsPinCodeTextLengthValid
            && IsNewPinCodeTextValid
            && IsConfirmPinCodeTextValid;
    }
}
