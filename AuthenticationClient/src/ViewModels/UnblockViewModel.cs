/*
 * Drives a screen that unblocks a smart card's PIN1 and/or PIN2, either in admin mode (an
 * encrypted PUK payload that the active card decrypts) or in self-service mode (an unblock token
 * sent to a card management service). Each constructor works out which PINs on the blocked token
 * are actually blocked; if neither is, it reports the status and ends the screen at once through
 * the completion action. CanExecuteUnblockCommand checks the four password boxes against the
 * configured length bounds and the digits-only rule, updating the good/bad indicator properties as
 * it goes. ExecuteUnblockCommand runs the unblock on a background task: it requests PUKs only for
 * the blocked PINs through FetchPuk, unblocks each returned PIN, reports the new token state, and
 * in a finally block disposes the new PINs it read and invokes the completion action. A volatile
 * flag makes CanExecuteUnblockCommand refuse a second run while one is in progress.
 */
using CardMgmt;
using CardMgmt.Models;
using CardMgmt.Models.Exceptions;
using CardMgmt.Models.Messages.Internal;
using CardMgmt.Processors;
using Common.Models;
using Common.Models.Messages.Internal;
using Common.Utils;
using AuthenticationClient.Dialogs;
using AuthenticationClient.Properties;
using AuthenticationClient.Services;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Models.Messages.Internal;
using Newtonsoft.Json;
using Common.UI.Dialog;
using Tokens.Models.Exceptions;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using NLog;

namespace AuthenticationClient.ViewModels
{
    /// <summary>
    /// The constructor used decides the mode: unblockRequest is set only by the admin constructor
    /// and unblockToken only by the self-service one, and FetchPuk tests unblockToken first.
    /// </summary>
    public class UnblockViewModel : AuthenticationBaseViewModel
    {
        /// <summary>
        /// The command parameter must be an object array of four PasswordBoxes, in the order new
        /// PIN1, confirm PIN1, new PIN2, confirm PIN2, because both the can-execute and execute
        /// paths read it by position.
        /// </summary>
        public ICommand UnblockCommand { get; set; }
        public ICommand ClearErrorsCommand { get; set; }
        public ICommand ShowChangePinHelpCommand { get; set; }
        public ICommand ShowChangePin2HelpCommand { get; set; }

        /// <summary>
        /// Within this class these messages are only ever reset to empty, by ClearErrorsCommand.
        /// </summary>
        private string newPin1ErrorMessage;
        private string newPin2ErrorMessage;
        private string generalErrorMessage;

        /// <summary>
        /// Each Good/Bad pair is recomputed on every can-execute evaluation, with Bad always set to
        /// the negation of Good, so after the first evaluation exactly one of each pair is true.
        /// </summary>
        private bool showNewPin1Good;
        private bool showNewPin1Bad;
        private bool showConfirmPin1Good;
        private bool showConfirmPin1Bad;
        private bool showNewPin2Good;
        private bool showNewPin2Bad;
        private bool showConfirmPin2Good;
        private bool showConfirmPin2Bad;

        /// <summary>
        /// Set from the card's blocked state in VerifyPinStatus and not changed afterwards; they
        /// decide which inputs must be valid, which PUKs are requested and which success message is
        /// shown.
        /// </summary>
        private bool showUnblockPin1;
        private bool showUnblockPin2;

        // The client configuration that defines certain criterias.
        private ClientConfiguration clientConfiguration;

        // Holds the request associated with admin-mode unblocking
        private readonly PerformUnblockRequest unblockRequest;

        // Holds the token associated with unblocking requested PIN
        protected readonly IToken activeToken;

        // Holds the token associated with the PIN to be unblocked,
        // may be equal to active token or belong to another smart card
        protected readonly IToken blockedToken;

        // Holds detailed information about blocked token, if applicable.
        protected Tokens.Models.TokenInfo blockedTokenInfo;

        // Holds the unblock token associated with the forgotten PIN (for self-unblock requests)
        private readonly string unblockToken;

        // Flags if the Unblock is currently being executed, to restrict parallel
        // processing of unblock operations.
        private volatile bool isUnblockExecuting;

        // Action to execute when the Unblock operation is started
        protected readonly Action unblockStart;

        // Action to execute when the Unblock operation is completed
        protected readonly Action unblockComplete;

        /// <summary>
        /// Constructor for administrative unblock
        /// </summary>
        public UnblockViewModel(IToken activeToken, PerformUnblockRequest unblockRequest, Action unblockStart, Action unblockComplete) :
            base()
        {
            // Both help commands are always enabled; only the unblock command has a real
            // can-execute check.
            this.UnblockCommand = new RelayCommand<object>(o => ExecuteUnblockCommand(o), o => CanExecuteUnblockCommand(o));
            this.ClearErrorsCommand = new RelayCommand<object>(o => ExecuteClearErrorsCommand(), o => true);
            this.ShowChangePinHelpCommand = new RelayCommand<object>(o => ExecuteShowChangePinHelpCommand(), o => true);
            this.ShowChangePin2HelpCommand = new RelayCommand<object>(o => ExecuteShowChangePin2HelpCommand(), o => true);

            this.activeToken = activeToken;
            this.unblockRequest = unblockRequest;
            this.unblockStart = unblockStart;
            this.unblockComplete = unblockComplete;
            // A null reply is treated as meaning that no connected token matches the request's
            // token ID.
            this.blockedTokenInfo = WeakReferenceMessenger.Default.Send(new GetTokenRequest { TokenId = unblockRequest.TokenId });
            if (this.blockedTokenInfo != null)
            {
                Log.Debug("Received information about token to unblock ({0})", blockedTokenInfo.TokenSerialNumber);
                this.blockedToken = blockedTokenInfo.Token;
                // Called only once the token is resolved, so the blocked-PIN flags always refer to
                // the token that will be unblocked.
                this.VerifyPinStatus();
            }
            else
            {
                // On this path blockedToken stays null and both blocked-PIN flags stay false, so
                // CanExecuteUnblockCommand returns false for any input; unblockComplete is not
                // invoked here.
                Log.Error("Invalid token ID in unblock request. Does not match an connected token");
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest {
                    Message = new NotificationMessage
                    {
                        Title = Resources.General_ErrorOccurred,
                        Message = Resources.Unblock_Error,
                        Type = NotificationType.Error
                    }
                });
            }
        }

        /// <summary>
        /// Constructor for unblock of end-user password
        /// </summary>
        public UnblockViewModel(IToken activeToken, string unblockToken, Action unblockStart, Action unblockComplete) :
            base()
        {
            this.UnblockCommand = new RelayCommand<object>(o => ExecuteUnblockCommand(o), o => CanExecuteUnblockCommand(o));
            this.ClearErrorsCommand = new RelayCommand<object>(o => ExecuteClearErrorsCommand(), o => true);
            this.ShowChangePinHelpCommand = new RelayCommand<object>(o => ExecuteShowChangePinHelpCommand(), o => true);
            this.ShowChangePin2HelpCommand = new RelayCommand<object>(o => ExecuteShowChangePin2HelpCommand(), o => true);

            // In self-service mode the blocked token is the active token itself and
            // blockedTokenInfo stays null, so the success log falls back to the token's own serial
            // number.
            this.unblockToken = unblockToken;
            this.activeToken = activeToken;
            this.unblockStart = unblockStart;
            this.unblockComplete = unblockComplete;
            this.blockedToken = activeToken;
            // If no PIN is blocked, or the token is null, VerifyPinStatus invokes unblockComplete
            // before this constructor returns.
            this.VerifyPinStatus();
        }

        /// <summary>
        /// Fetches the configuration lazily over the messenger and caches it; a null reply is not
        /// cached, so the next call asks again, and callers use the result without a null check.
        /// </summary>
        private ClientConfiguration GetClientConfiguration() {
            if (this.clientConfiguration == null) {
                this.clientConfiguration = WeakReferenceMessenger.Default.Send(new GetClientConfigurationRequest());
            }
            return this.clientConfiguration;
        }

        /// <summary>
        /// Each setter stores the value and then raises a change notification with the literal
        /// property name, which must match the property for bindings to refresh.
        /// </summary>
        public string GeneralErrorMessage
        {
            get { return this.generalErrorMessage; }
            set
            {
                this.generalErrorMessage = value;
                NotifyPropertyChanged("GeneralErrorMessage");
            }
        }

        public bool ShowUnblockPin1
        {
            get { return this.showUnblockPin1; }
            set
            {
                this.showUnblockPin1 = value;
                NotifyPropertyChanged("ShowUnblockPin1");
            }
        }

        public string NewPin1ErrorMessage
        {
            get { return this.newPin1ErrorMessage; }
            set
            {
                this.newPin1ErrorMessage = value;
                NotifyPropertyChanged("NewPin1ErrorMessage");
            }
        }

        public bool ShowNewPin1Good
        {
            get { return this.showNewPin1Good; }
            set
            {
                this.showNewPin1Good = value;
                NotifyPropertyChanged("ShowNewPin1Good");
            }
        }

        public bool ShowNewPin1Bad
        {
            get { return this.showNewPin1Bad; }
            set
            {
                this.showNewPin1Bad = value;
                NotifyPropertyChanged("ShowNewPin1Bad");
            }
        }

        public bool ShowConfirmPin1Good
        {
            get { return this.showConfirmPin1Good; }
            set
            {
                this.showConfirmPin1Good = value;
                NotifyPropertyChanged("ShowConfirmPin1Good");
            }
        }

        public bool ShowConfirmPin1Bad
        {
            get { return this.showConfirmPin1Bad; }
            set
            {
                this.showConfirmPin1Bad = value;
                NotifyPropertyChanged("ShowConfirmPin1Bad");
            }
        }

        public bool ShowUnblockPin2
        {
            get { return this.showUnblockPin2; }
            set
            {
                this.showUnblockPin2 = value;
                NotifyPropertyChanged("ShowUnblockPin2");
            }
        }

        public string NewPin2ErrorMessage
        {
            get { return this.newPin2ErrorMessage; }
            set
            {
                this.newPin2ErrorMessage = value;
                NotifyPropertyChanged("NewPin2ErrorMessage");
            }
        }

        public bool ShowNewPin2Good
        {
            get { return this.showNewPin2Good; }
            set
            {
                this.showNewPin2Good = value;
                NotifyPropertyChanged("ShowNewPin2Good");
            }
        }

        public bool ShowNewPin2Bad
        {
            get { return this.showNewPin2Bad; }
            set
            {
                this.showNewPin2Bad = value;
                NotifyPropertyChanged("ShowNewPin2Bad");
            }
        }

        public bool ShowConfirmPin2Good
        {
            get { return this.showConfirmPin2Good; }
            set
            {
                this.showConfirmPin2Good = value;
                NotifyPropertyChanged("ShowConfirmPin2Good");
            }
        }

        public bool ShowConfirmPin2Bad
        {
            get { return this.showConfirmPin2Bad; }
            set
            {
                this.showConfirmPin2Bad = value;
                NotifyPropertyChanged("ShowConfirmPin2Bad");
            }
        }

        /// <summary>
        /// Reads the blocked state of both PINs from the blocked token. Example: PIN1 blocked and
        /// PIN2 not gives ShowUnblockPin1 true and ShowUnblockPin2 false, so only the PIN1 boxes
        /// must be valid and only a PIN1 PUK is requested.
        /// </summary>
        private void VerifyPinStatus()
        {
            Log.Debug("Verifying PIN status prior to unblock operation");

            if (this.blockedToken != null)
            {
                this.ShowUnblockPin1 = this.blockedToken.IsPinBlocked(PinType.PIN1);
                if (this.ShowUnblockPin1)
                {
                    Log.Debug("PIN1 flagged for unblock.");
                }

                this.ShowUnblockPin2 = this.blockedToken.IsPinBlocked(PinType.PIN2);
                if (this.ShowUnblockPin2)
                {
                    Log.Debug("PIN2 flagged for unblock.");
                }

                // With nothing blocked there is nothing to do: the user is told so, the current
                // token state is pushed to the card management system, and the screen is ended.
                if (!this.ShowUnblockPin1 && !this.ShowUnblockPin2)
                {
                    Log.Debug("Unblock not needed since no PIN is blocked.");
                    WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest
                    {
                        Message = new NotificationMessage
                        {
                            Title = Resources.Unblock_UnblockedTitle,
                            Message = Resources.Unblock_AlreadyUnblocked,
                            Type = NotificationType.Information
                        }
                    });

                    // Notify CMS about status update
                    CardMgmt.Models.TokenInfo tokenInfo = MessageProcessor.GetTokenInfo(this.blockedToken);
                    // Sends a TokenInfoUpdated event so the card management system picks up the
                    // token's current PIN status even though nothing was changed.
                    CardMgmtManager.Instance.SendEvent(MessageNameType.TokenInfoUpdated, tokenInfo);
                    this.unblockComplete.Invoke();
                }
            }
            else
            {
                // Reached when the token passed to the self-service constructor is null, or when
                // the resolved token info in admin mode has a null Token.
                Log.Error("Unable to get active token prior to unblock operation");
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest
                {
                    Message = new NotificationMessage
                    {
                        Title = Resources.General_ErrorOccurred,
                        Message = Resources.Unblock_Error,
                        Type = NotificationType.Error
                    }
                });
                // Besides the user-facing notification, an ErrorOccurred event with an
                // internal-error name is sent to the card management system before the screen is
                // ended.
                CardMgmtManager.Instance.SendEvent(MessageNameType.ErrorOccurred,
                    new ErrorInfo {Name = ErrorNameType.InternalError, Message = "Unable to get active token prior to unblock operation"});
                this.unblockComplete.Invoke();
            }
        }

        /// <summary>
        /// Empties all three error texts; each setter raises its own change notification.
        /// </summary>
        private void ExecuteClearErrorsCommand()
        {
            this.NewPin1ErrorMessage = "";
            this.NewPin2ErrorMessage = "";
            this.GeneralErrorMessage = "";
        }

        private void ExecuteShowChangePinHelpCommand()
        {
            // Picks the help text by comparing the configured bounds. Example: MinLengthPin 6 and
            // MaxLengthPin 8 uses the min-and-max message formatted with 6 and 8, while both at 6
            // uses the single-length message formatted with 6.
            if (this.GetClientConfiguration().MinLengthPin == this.GetClientConfiguration().MaxLengthPin)
            {
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest
                {
                    Message = new NotificationMessage
                    {
                        Title = Resources.General_Pin1,
                        Message = string.Format(Resources.ChangePin_HelpMinLength, this.GetClientConfiguration().MinLengthPin),
                        Type = NotificationType.Information
                    }
                });
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest
                {
                    Message = new NotificationMessage
                    {
                        Title = Resources.General_Pin1,
                        Message = string.Format(Resources.ChangePin_HelpMinAndMaxLength,
                            this.GetClientConfiguration().MinLengthPin, this.GetClientConfiguration().MaxLengthPin),
                        Type = NotificationType.Information
                    }
                });
            }
        }

        private void ExecuteShowChangePin2HelpCommand()
        {
            // PIN2 uses the same MinLengthPin and MaxLengthPin bounds as PIN1; only the title and
            // the message resources differ.
            if (this.GetClientConfiguration().MinLengthPin == this.GetClientConfiguration().MaxLengthPin)
            {
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest
                {
                    Message = new NotificationMessage
                    {
                        Title = Resources.General_Pin2,
                        Message = string.Format(Resources.ChangePin2_HelpMinLength, this.GetClientConfiguration().MinLengthPin),
                        Type = NotificationType.Information
                    }
                });
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest
                {
                    Message = new NotificationMessage
                    {
                        Title = Resources.General_Pin2,
                        Message = string.Format(Resources.ChangePin2_HelpMinAndMaxLength,
                            this.GetClientConfiguration().MinLengthPin, this.GetClientConfiguration().MaxLengthPin),
                        Type = NotificationType.Information
                    }
                });
            }
        }

        /// <summary>
        /// Besides answering whether the command may run, every evaluation recomputes all eight
        /// indicator properties from the current box contents. While an unblock is running it
        /// returns false early and leaves the indicators as they were.
        /// </summary>
        protected bool CanExecuteUnblockCommand(object parameter)
        {
            if (this.isUnblockExecuting)
            {
                Log.Debug("Unblock already executing");
                return false;
            }

            // A null parameter, an array shorter than four, or an element that is not a
            // PasswordBox makes one of these reads throw.
            object[] parameterArray = parameter as object[];
            SecureString newPin1 = (parameterArray[0] as PasswordBox).SecurePassword;
            SecureString confirmPin1 = (parameterArray[1] as PasswordBox).SecurePassword;
            SecureString newPin2 = (parameterArray[2] as PasswordBox).SecurePassword;
            SecureString confirmPin2 = (parameterArray[3] as PasswordBox).SecurePassword;

            // A new PIN is good when its length lies within the inclusive range MinLengthPin to
            // MaxLengthPin and it holds only numerical characters. Example with bounds 4 and 8:
            // "12345" is good, "123" is too short, and "12a4" fails the digits-only check.
            this.ShowNewPin1Good = (newPin1.Length >= this.GetClientConfiguration().MinLengthPin) &&
                (newPin1.Length <= this.GetClientConfiguration().MaxLengthPin) &&
                (StringUtils.SecureStringContainsOnly(newPin1, StringUtils.NumericalCharacters));
            this.ShowNewPin1Bad = !this.ShowNewPin1Good;
            // A confirmation counts as good only when the new PIN is itself good and both strings
            // are equal, so a matching confirmation of an invalid PIN still shows as bad.
            this.ShowConfirmPin1Good = this.ShowNewPin1Good && (StringUtils.IsSecureStringEqual(newPin1, confirmPin1));
            // Reading the field instead of the property gives the same value, because the setter
            // above has already stored it.
            this.ShowConfirmPin1Bad = !this.showConfirmPin1Good;

            this.ShowNewPin2Good = (newPin2.Length >= this.GetClientConfiguration().MinLengthPin) &&
                (newPin2.Length <= this.GetClientConfiguration().MaxLengthPin) &&
                (StringUtils.SecureStringContainsOnly(newPin2, StringUtils.NumericalCharacters));
            this.ShowNewPin2Bad = !this.ShowNewPin2Good;
            this.ShowConfirmPin2Good = this.ShowNewPin2Good && (StringUtils.IsSecureStringEqual(newPin2, confirmPin2));
            this.ShowConfirmPin2Bad = !this.showConfirmPin2Good;

            // Only the inputs of PINs that are actually blocked count. Example: with only PIN2
            // blocked, empty PIN1 boxes do not stop the command; with neither blocked the final
            // branch returns false.
            if (this.showUnblockPin1 && this.showUnblockPin2)
            {
                return this.showNewPin1Good && this.showConfirmPin1Good && this.showNewPin2Good && this.showConfirmPin2Good;
            }
            else if (this.showUnblockPin1)
            {
                return this.showNewPin1Good && this.showConfirmPin1Good;
            }
            else
            {
                return this.showUnblockPin2 && this.showNewPin2Good && this.showConfirmPin2Good;
            }
        }

        /// <summary>
        /// Sets the executing flag before anything else so that can-execute rejects a second run,
        /// invokes unblockStart on the calling thread, then hands the work to a background task and
        /// returns without waiting for it.
        /// </summary>
        private void ExecuteUnblockCommand(object parameter)
        {
            try
            {
                this.isUnblockExecuting = true;
                Log.Debug("Executing unblock");

                if (this.unblockStart != null)
                {
                    this.unblockStart.Invoke();    
                }

                // Everything inside this task, including the messenger sends and the final
                // unblockComplete call, runs on a thread-pool thread rather than the calling
                // thread.
                Task.Run(() =>
                {
                    Dictionary<PinType, SecureString> pinMap = new Dictionary<PinType, SecureString>();
                    object[] parameterArray = parameter as object[];

                    try
                    {
                        // Both new PINs are put in the map even if only one PIN is blocked, so the
                        // finally block can dispose them; the confirmation boxes are not read here
                        // because can-execute already compared them.
                        pinMap[PinType.PIN1] = (parameterArray[0] as PasswordBox).SecurePassword;
                        pinMap[PinType.PIN2] = (parameterArray[2] as PasswordBox).SecurePassword;

                        if (this.blockedToken != null)
                        {
                            // PUK entries are requested only for blocked PINs. Example: with both
                            // PINs blocked the request holds two PUK entries, PIN1 then PIN2.
                            List<FetchPukEntry> pukEntries = new List<FetchPukEntry>();
                            if (this.ShowUnblockPin1)
                            {
                                pukEntries.Add(new FetchPukEntry { PinType = PinType.PIN1, Type = UnblockType.PUK });
                            }

                            if (this.ShowUnblockPin2)
                            {
                                pukEntries.Add(new FetchPukEntry { PinType = PinType.PIN2, Type = UnblockType.PUK });
                            }

                            FetchPukInfo pukRequest = new FetchPukInfo { 
                                TokenId = this.blockedToken.GetSerialNumber(),
                                FetchPukEntries = pukEntries 
                            };
                            // A null result is possible in admin mode when the CMS payload cannot
                            // be prepared for decryption, and also when neither unblockToken nor
                            // unblockRequest is set; it is handled by the exception in the else
                            // branch below.
                            PukInfo pukInfo = this.FetchPuk(pukRequest);

                            if (pukInfo != null)
                            {
                                // Check incoming PUKs using token-id
                                if (pukInfo.TokenId != this.blockedToken.GetSerialNumber())
                                {
                                    throw new CardMgmtServiceException(
                                        string.Format("Token ID received from card management system ({0}) does not match expected token ID ({1})",
                                        pukInfo.TokenId, this.blockedToken.GetSerialNumber()));
                                }

                                // The loop follows the entries in the response rather than the
                                // request. An exception part-way through leaves the PINs already
                                // processed unblocked, and a PIN type other than PIN1 or PIN2
                                // makes the map lookup throw.
                                foreach (PukEntry pukEntry in pukInfo.PukEntries)
                                {
                                    if (pukEntry.Type != UnblockType.PUK)
                                    {
                                        throw new CardMgmtServiceException(
                                        string.Format("Unsupported unblock type ({0}) received from card management system. Only PUK is supported",
                                        pukEntry.Type));
                                    }

                                    Log.Debug("Unblocking PIN: {0}", pukEntry.PinType);
                                    blockedToken.UnblockPIN(pukEntry.PinType, pinMap[pukEntry.PinType], pukEntry.Value.ToSecureString());
                                }

                                // The success message is chosen from the blocked-PIN flags, not
                                // from the entries actually returned.
                                if (this.showUnblockPin1 && this.showUnblockPin2)
                                {
                                    WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest
                                    {
                                        Message = new NotificationMessage
                                        {
                                            Title = Resources.Unblock_UnblockedTitle,
                                            Message = Resources.Unblock_Pin1AndPin2Unblocked,
                                            Type = NotificationType.Information
                                        }
                                    });
                                }
                                else if (this.showUnblockPin1)
                                {
                                    WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest
                                    {
                                        Message = new NotificationMessage
                                        {
                                            Title = Resources.Unblock_UnblockedTitle,
                                            Message = Resources.UnblockPin_Pin1Unblocked,
                                            Type = NotificationType.Information
                                        }
                                    });
                                }
                                else if (this.showUnblockPin2)
                                {
                                    WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest
                                    {
                                        Message = new NotificationMessage
                                        {
                                            Title = Resources.Unblock_UnblockedTitle,
                                            Message = Resources.UnblockPin2_Pin2Unblocked,
                                            Type = NotificationType.Information
                                        }
                                    });
                                }

                                // In admin mode the serial number comes from the resolved token
                                // info; in self-service mode blockedTokenInfo is null, so the
                                // token is asked directly.
                                Log.Info("Card unblocked successfully: {0}",
                                    this.blockedTokenInfo != null ? this.blockedTokenInfo.TokenSerialNumber : this.blockedToken.GetSerialNumber());
                                // Sends the token's updated PIN status to the card management
                                // system after a successful unblock.
                                CardMgmt.Models.TokenInfo tokenInfo = MessageProcessor.GetTokenInfo(blockedToken);
                                CardMgmtManager.Instance.SendEvent(MessageNameType.TokenInfoUpdated, tokenInfo);
                            }
                            else
                            {
                                // Turns a missing PUK result into an exception so that it takes
                                // the same error path as any other failure.
                                throw new CardMgmtServiceException(
                                    "Failed to decrypt PUK from CMS service. Unblock not possible.");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Every failure in the task ends here, including those thrown by FetchPuk,
                        // by the token, and by the lookups above; the user sees a generic error
                        // while the exception message is sent to the card management system as
                        // detail.
                        Log.Error("Error while unblocking card: {0}", e.Message, e);

                        WeakReferenceMessenger.Default.Send(new DisplayNotificationRequest
                        {
                            Message = new NotificationMessage
                            {
                                Title = Resources.General_ErrorOccurred,
                                Message = Resources.Unblock_Error,
                                Type = NotificationType.Error
                            }
                        });
                        CardMgmtManager.Instance.SendEvent(MessageNameType.ErrorOccurred,
                            new ErrorInfo{ Name = ErrorNameType.InternalError, Message = "Error occurred while unblocking card", DetailedMessage = e.Message});
                    }
                    finally
                    {
                        // Disposes only the PINs that were actually added to the map; if reading a
                        // box threw, the map may hold one entry or none.
                        if (pinMap.ContainsKey(PinType.PIN1))
                        {
                            pinMap[PinType.PIN1].Dispose();
                        }
                        if (pinMap.ContainsKey(PinType.PIN2))
                        {
                            pinMap[PinType.PIN2].Dispose();
                        }
                        // This runs on every outcome, including failure, so the flag is reset and
                        // the host always learns that the screen's work has ended.
                        this.isUnblockExecuting = false;
                        this.unblockComplete.Invoke();
                    }
                });
            }
            catch
            {
                // The flag is reset here only when the task could not be started.
                this.isUnblockExecuting = false;
                // Exceptions from unblockStart or from starting the task reach the caller after
                // the flag reset, and unblockComplete is not invoked on this path.
                throw;
            }
        }

        /// <summary>
        /// Returns the PUK info for the request. Self-service mode asks the card management service
        /// with the unblock token; admin mode decrypts the CMS payload carried in the unblock
        /// request, using the active card's key, which may belong to a different card from the
        /// blocked one. Returns null only from the admin path, or when neither mode is set.
        /// </summary>
        private PukInfo FetchPuk(FetchPukInfo pukRequest)
        {
            PukInfo pukInfo = null;

            if (this.unblockToken != null)
            {
                Log.Debug("Performing self-service PUK unblock using unblock token");

                // Fetch PUK using the unblock token
                pukInfo = ServiceManager.CardMgmtService.Unblock(pukRequest, this.unblockToken);
                if (pukInfo == null)
                {
                    // A null service reply throws here, so the self-service path returns either a
                    // non-null result or an exception.
                    throw new CardMgmtServiceException("Could not fetch PUK from card management service");
                }
            }
            else if (this.unblockRequest != null)
            {
                Log.Debug("Performing admin-mode PUK unblock through CMS connection");

                // Decrypt puk info CMS
                X509Certificate2 certificate = CardMgmtManager.Instance.GetConnectionInfo().Certificate;

                // Only the encrypted payload, in Base64, is written to the debug log.
                Log.Debug("Decrypting PUK info CMS: {0}", Base64Utils.Base64Encode(this.unblockRequest.EncryptedPukInfoCms));
                byte[] encryptedContent;
                byte[] encryptedKeyId;
                byte[] encryptedData;
                // The CMS envelope is split into its encrypted content, encrypted key data and
                // encrypted data; if this preparation returns false, pukInfo stays null and the
                // caller raises the decryption error.
                if (CmsUtils.PrepareDelayDecryptCmsData(this.unblockRequest.EncryptedPukInfoCms, out encryptedContent, out encryptedKeyId, out encryptedData))
                {
                    // The session key is decrypted on the active card through its PIN1 slot with
                    // RSA PKCS#1; the using block disposes the mechanism once decryption is done.
                    using (IMechanism mechanism = this.activeToken.GetTokenSlots()[PinType.PIN1].Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
                    {
                        byte[] sessionKeyData = this.activeToken.Decrypt(PinType.PIN1, certificate, encryptedKeyId, mechanism);
                        // With the session key recovered from the card, the content itself is
                        // decrypted in software and the CMS data content is extracted from the
                        // result.
                        byte[] decryptedContent = CmsUtils.GetCmsDataContent(CmsUtils.PerformDelayDecryptCmsData(encryptedContent, sessionKeyData, encryptedData));

                        // The decrypted bytes are read as UTF-8 JSON holding a Message whose body
                        // is the PukInfo; any parse failure propagates to the caller's catch
                        // block.
                        pukInfo =
                            JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(decryptedContent)).GetBody<PukInfo>();
                    }
                }
            }

            return pukInfo;
        }

        /// <summary>
        /// A single static NLog logger named after this class, shared by all instances.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    }
}
