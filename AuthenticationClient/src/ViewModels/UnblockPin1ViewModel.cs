using System.ComponentModel.DataAnnotations;
using System.Security;

using AuthenticationClient.Helpers;
using AuthenticationClient.Services;
using Common.Helpers;
using Common.Models;
using Common.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using Tokens.Models;

namespace AuthenticationClient.ViewModels;
/// <summary>
/// Partial view-model class for unblocking pin code
/// </summary>
public partial class UnblockPin1ViewModel : BaseViewModel, IQueryAttributable
{
    private readonly IPreferencesService preferencesService;
    private readonly ILocalConfigurationService configurationService;
    private readonly ILogger logger;

    /// <summary>
    /// Creates the view-model and starts initialization
    /// </summary>
    public UnblockPin1ViewModel(IPreferencesService preferencesService, ILocalConfigurationService configurationService,
                                ILogger logger, IMenuService menuService) : base(menuService)
    {
        // The services are stored before initialization is queued, because InitializeAsync reads
        // preferencesService when it runs.
        this.preferencesService = preferencesService;
        this.configurationService = configurationService;
        this.logger = logger;
        // Fire-and-forget init on the UI thread, where the bound properties and commands change
        _ = Application.Current!.Dispatcher.DispatchAsync(InitializeAsync);
    }

	#region ObservableProperties
	/// <summary>
	/// Gets or sets the puk code secure field value
	/// </summary>
	[ObservableProperty]
	private Common.Models.SecureString pukCodeEntryValue = new();
    /// <summary>
    /// Gets or sets the new pin code secure field value
    /// </summary>
    [ObservableProperty]
    private Common.Models.SecureString newPinCodeEntryValue = new();
    /// <summary>
    /// Gets or sets the confirmation pin code secure field value
    /// </summary>
    [ObservableProperty]
    private Common.Models.SecureString confirmPinCodeEntryValue = new();
	/// <summary>
	/// Gets or sets the puk code field text value
	/// </summary>
	[ObservableProperty]
    private string pukCodeEntryTextValue = string.Empty;
    /// <summary>
    /// Gets or sets the new pin code field text value
    /// </summary>
    [ObservableProperty]
	private string newPinCodeEntryTextValue = string.Empty;
	/// <summary>
	/// Gets or sets the confirmation pin code field text value
	/// </summary>
	[ObservableProperty]
    private string confirmPinCodeEntryTextValue = string.Empty;
    /// <summary>
    /// Gets or sets the token for the token tied to this operation
    /// </summary>
    [ObservableProperty]
	private TokenInfo activeTokenInfo;
    /// <summary>
    /// Maximum pin code length needed for unlocking pin operation 
    /// </summary>
    [ObservableProperty]
	private uint maxPinLength;
    /// <summary>
    /// Minimum pin code length needed for unlocking pin operation 
    /// </summary>
    [ObservableProperty]
	private uint minPinLength;
	/// <summary>
	/// Gets or sets a value indicating whether puk code field text is valid
	/// </summary>
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(ExecutePinUnlockCommand))]
	private bool isPukCodeTextLengthValid;
    /// <summary>
    /// Gets or sets a value indicating whether new pin code field text is valid
    /// </summary>
    [ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(ExecutePinUnlockCommand))]
	private bool isNewPinCodeTextValid;
    /// <summary>
    /// Gets or sets a value indicating whether confirmation pin code field text is valid
    /// </summary>
    [ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(ExecutePinUnlockCommand))]
	private bool isConfirmPinCodeTextValid;
    /// <summary>
    /// Gets or sets a value indicating whether component has errors
    /// </summary>
    [ObservableProperty]
	private bool pukHasErrors;
    /// <summary>
    /// Gets or sets a value indicating whether general error text is shown
    /// </summary>
    [ObservableProperty]
	private bool showGeneralErrorMessage;
    /// <summary>
    /// Gets or sets a value indicating whether the puk popover is shown
    /// </summary>
    [ObservableProperty]
    private bool isPukPopoverVisible;
    /// <summary>
    /// Gets or sets a value indicating whether the new pin popover is shown
    /// </summary>
    [ObservableProperty]
    private bool isNewPinPopoverVisible;
    /// <summary>
    /// Gets or sets the puk error text value
    /// </summary>
    [ObservableProperty]
	private string pukErrorMessage = string.Empty;
	/// <summary>
	/// Gets or sets the general error text value
	/// </summary>
	[ObservableProperty]
    private string generalErrorMessage = string.Empty;
	/// <summary>
	/// Gets or sets the puk popover help text value
	/// </summary>
	[ObservableProperty]
    private string pukHelpText = string.Empty;
    /// <summary>
    /// Gets or sets the change pin popover help text value
    /// </summary>
    [ObservableProperty]
    private string changePinHelpText = string.Empty;
    #endregion

    #region Commands
    /// <summary>
    /// Validates that the puk field isn't empty
    /// </summary>
    [RelayCommand]
	public void ValidatePukCode()
	{
		// Only non-empty is required here. Length and content of the unblock code are left to the
		// card operation, which reports its own status.
		IsPukCodeTextLengthValid = PukCodeEntryTextValue.Length > 0;
	}
	/// <summary>
	/// Validates new pin field between min and max pin length
	/// </summary>
	[RelayCommand]
    public void ValidateNewPinCode()
    {
        bool isTextNumeric = SecureStringHelper.SecureStringContainsOnly(NewPinCodeEntryValue, SecureStringHelper.NumericalCharacters);
		// Both length bounds and the digit check must hold. Length comes from the text field,
		// while the digit check uses the secure value. With a fixed length of 6, only six digits
		// pass; "12345" or "12a456" fail.
		IsNewPinCodeTextValid = ((NewPinCodeEntryTextValue.Length >= MinPinLength) && 
                                (NewPinCodeEntryTextValue.Length <= MaxPinLength)) && 
                                isTextNumeric;
		// Confirmation is revalidated here because it depends on the new PIN. If the user edits
		// the new PIN after confirming, the earlier match would otherwise stay marked valid.
		ValidateConfirmPinCode();
	}
	/// <summary>
	/// Validates that confirmation pin code and new pin field text values are the same
	/// </summary>
	[RelayCommand]
	public void ValidateConfirmPinCode()
	{
        // Compares the two secure values, not the text fields. Two empty values compare as equal,
        // so confirmation alone does not block an empty PIN; the new-PIN rule does that.
        IsConfirmPinCodeTextValid = SecureStringHelper.IsSecureStringEqual(NewPinCodeEntryValue, ConfirmPinCodeEntryValue);
    }
	/// <summary>
	/// Closes the puk popover
	/// </summary>
	[RelayCommand]
	public void ClosePukPopoverTap()
	{
		IsPukPopoverVisible = false;
	}
    /// <summary>
    /// Opens the puk popover
    /// </summary>
    [RelayCommand]
    public void OpenPukPopoverTap()
    {
        IsPukPopoverVisible = true;
    }
    /// <summary>
    /// Opens the new pin popover
    /// </summary>
    [RelayCommand]
    public void OpenNewPinPopoverTap()
    {
        IsNewPinPopoverVisible = true;
    }
    /// <summary>
    /// Closes the new pin popover
    /// </summary>
    [RelayCommand]
    public void CloseNewPinPopoverTap()
    {
        IsNewPinPopoverVisible = false;
    }
    /// <summary>
    /// Opens web browser with url to information about locked pin codes
    /// </summary>
    [RelayCommand]
    public async Task GoToPukInformationUrlAsync()
    {
        await Browser.OpenAsync(new Uri(configurationService.JalvetorInfoPinLockedUrl));
    }
	/// <summary>
	/// Returns the context to home page
	/// </summary>
	[RelayCommand]
	public async Task ReturnToRootPageAsync()
	{
		await Shell.Current.Navigation.PopToRootAsync();
	}
    #endregion

    /// <summary>
    /// Called when navigated to target page
    /// </summary>
    /// <param name="query">Query object</param>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // An empty query means nothing was passed, so the token and settings from earlier stay in
        // place. A non-empty query must contain "activeTokenInfo", or the indexer throws.
        if (query.Count != 0)
        {
            // If a transferobject was sent use it
            ActiveTokenInfo = query["activeTokenInfo"] as TokenInfo;
            // Fire-and-forget init on the UI thread, let current call finish
            _ = Application.Current!.Dispatcher.DispatchAsync(InitializeAsync);
        }
    }
    /// <summary>
    /// Executes pin unlocking operation setting a new pin code by using the puk code.
    /// The method uses token helper to execute pin unlocking operation.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecutePinUnlock))]
    public async Task ExecutePinUnlockAsync()
    {
        // Guard for button click event 
        if (!CanExecutePinUnlock())
            return;

        // The helper is built per call around the current token. ActiveTokenInfo must already be
        // set from the query, or this line fails.
        TokenHelper helper = new(ActiveTokenInfo.Token, logger);
        // The template is selected to be the default one
        if (ActiveTokenInfo.Token.IsPinBlocked(PinType.Authentication))
        {
            (string? pukStatusText, bool hasWarnings) = helper.UnlockPin(PinType.Authentication, NewPinCodeEntryValue, PukCodeEntryValue, false);
            // A warning result stops here and only shows the general message. The unblock-code
            // error state and the entered values are left as they are.
            if (hasWarnings)
            {
                ShowGeneralErrorMessage = true;
                // A null status becomes empty text, so the general message can be shown while
                // having no text.
                GeneralErrorMessage = string.IsNullOrEmpty(pukStatusText) ? string.Empty : pukStatusText;

                return;
            }
            ShowGeneralErrorMessage = false;
            // The general message is cleared before the unblock-code error is set, so the two
            // error displays are never both left on from different attempts.
            PukErrorMessage = string.IsNullOrEmpty(pukStatusText) ? string.Empty : pukStatusText;

            // Set the status to has errors if error text isn't empty
            PukHasErrors = !string.IsNullOrEmpty(PukErrorMessage);
            // Log error output if unblock operation didn't succeed
            if (pukStatusText is not null)
            {
                // Any non-null status counts as failure, even an empty string. An empty status
                // then gives no visible error text but still stops navigation.
                logger.LogError("PIN change unsuccessful: {status}", pukStatusText);
                return;
            }
            // Log if change succeeded and go to confirmation page
            logger.LogDebug("PIN code unlocked!");
            // Navigation happens first. The entries are only cleared after it returns, and on any
            // failure path above they are kept so the user can correct them.
            await Shell.Current.GoToAsync("UnblockPin1ConfirmationPage");
            // The secure values and their text fields are cleared in pairs. Clearing only one side
            // would leave validation reading stale input.
            PukCodeEntryValue.Clear();
            PukCodeEntryTextValue = string.Empty;
            NewPinCodeEntryValue.Clear();
            NewPinCodeEntryTextValue = string.Empty;
            ConfirmPinCodeEntryValue.Clear();
            ConfirmPinCodeEntryTextValue = string.Empty;
        }
    }
    /// <summary>
    /// Initializes page componentry
    /// </summary>
    /// <returns>No object or value is returned by this method when it completes.</returns>
    public async Task InitializeAsync()
    {
        (MinPinLength, MaxPinLength) = await preferencesService.GetPinCodeLengthsAsync();
		// Check if pin lengths are the same
        if (MinPinLength == MaxPinLength)
			// Pin length is fixed 
            ChangePinHelpText = string.Format(Resources.Languages.App.Change_Pin_Code_HelpMinLength, MinPinLength);
        else
			// Pin length is not fixed 
            ChangePinHelpText = string.Format(Resources.Languages.App.Change_Pin_Code_HelpMinAndMaxLength, MinPinLength, MaxPinLength);
		
        // All error and validity flags are reset after the lengths load. The command stays
        // disabled until each field is validated again against the new bounds.
        PukHasErrors = false;
        PukErrorMessage = string.Empty;
        ShowGeneralErrorMessage = false;
        GeneralErrorMessage = string.Empty;
        IsPukCodeTextLengthValid = false;
        IsNewPinCodeTextValid = false;
        IsConfirmPinCodeTextValid = false;
    }
    /// <summary>
    /// Determines if the pin code unlock can be executed by validating the entry fields
    /// </summary>
    /// <returns>True if all entry fields are valid, otherwise false</returns>
    private bool CanExecutePinUnlock()
    {
        // All three checks must pass. Because they notify this command, it is enabled and disabled
        // as the fields change.
        return IsPukCodeTextLengthValid && IsNewPinCodeTextValid && IsConfirmPinCodeTextValid;
    }
}
