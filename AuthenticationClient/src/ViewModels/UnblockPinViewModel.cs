/*
 * A WPF view model that unblocks a smart-card token's PIN1 using the PUK. The command parameter is
 * an object array of three PasswordBoxes: PUK, new PIN and confirmation.
 * CanExecuteUnblockPinCommand checks these boxes and, as a side effect, sets the
 * Show*Good/Show*Bad indicator flags. ExecuteUnblockPinCommand calls the token's UnblockPIN and
 * reports the outcome. On success it shows a notification and runs the completion callback; on
 * failure it maps the PKCS#11 return code to an error message. The isUnblockPinExecuting flag
 * disables the command while an unblock is running.
 */
using NLog;
using Common.Models;
using Common.Utils;
using Net.Pkcs11Interop.Common;
using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tokens.Models;

namespace AuthenticationClient.ViewModels
{
    public class UnblockPinViewModel : AuthenticationBaseViewModel
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private string errorMessage;
        private string newPinErrorMessage;
        private string generalErrorMessage;
        private string unblockReadmeDisplayText;
        private string unblockReadmeUrl;
        /// <summary>
        /// Callback supplied by the creator; invoked only after a successful unblock.
        /// </summary>
        private readonly Action unblockPinComplete;
        private bool showNewPinGood;
        private bool showNewPinBad;
        private bool showConfirmPinGood;
        private bool showConfirmPinBad;
        /// <summary>
        /// Set for the duration of ExecuteUnblockPinCommand and read by CanExecuteUnblockPinCommand
        /// so the command reports disabled meanwhile; the outer finally resets it even if the
        /// unblock throws.
        /// </summary>
        private volatile bool isUnblockPinExecuting = false;

        public MainViewModel MainViewModel { get; private set; }
        public ICommand UnblockPinCommand { get; set; }
        public ICommand ClearErrorsCommand { get; set; }

        public UnblockPinViewModel(MainViewModel mainViewModel, Action unblockPinComplete)
        {
            MainViewModel = mainViewModel;
            // Both delegates cast the parameter to Object[] of PasswordBox, so a binding that
            // passes anything else throws InvalidCastException.
            UnblockPinCommand = new RelayCommand<Object>(o => ExecuteUnblockPinCommand(o), o => CanExecuteUnblockPinCommand(o));
            ClearErrorsCommand = new RelayCommand<Object>(o => ExecuteClearErrorsCommand(), o => true);
            this.unblockPinComplete = unblockPinComplete;
        }

        public string ErrorMessage
        {
            get => errorMessage;
            set
            {
                errorMessage = value;
                NotifyPropertyChanged("ErrorMessage");
            }
        }

        public string GeneralErrorMessage
        {
            get => generalErrorMessage;
            set
            {
                generalErrorMessage = value;
                NotifyPropertyChanged("GeneralErrorMessage");
            }
        }

        public string NewPinErrorMessage
        {
            get => newPinErrorMessage;
            set
            {
                newPinErrorMessage = value;
                NotifyPropertyChanged("NewPinErrorMessage");
            }
        }

        public string UnblockReadmeUrl
        {
            get => unblockReadmeUrl;
            set
            {
                unblockReadmeUrl = value;
                NotifyPropertyChanged("UnblockReadmeUrl");
            }
        }

        public string UnblockReadmeDisplayText
        {
            get => unblockReadmeDisplayText;
            set
            {
                unblockReadmeDisplayText = value;
                NotifyPropertyChanged("UnblockReadmeDisplayText");
            }
        }

        public bool ShowNewPinGood
        {
            get => showNewPinGood;
            set
            {
                showNewPinGood = value;
                NotifyPropertyChanged("ShowNewPinGood");
            }
        }

        public bool ShowNewPinBad
        {
            get => showNewPinBad;
            set
            {
                showNewPinBad = value;
                NotifyPropertyChanged("ShowNewPinBad");
            }
        }

        public bool ShowConfirmPinGood
        {
            get => showConfirmPinGood;
            set
            {
                showConfirmPinGood = value;
                NotifyPropertyChanged("ShowConfirmPinGood");
            }
        }

        public bool ShowConfirmPinBad
        {
            get => showConfirmPinBad;
            set
            {
                showConfirmPinBad = value;
                NotifyPropertyChanged("ShowConfirmPinBad");
            }
        }

        /// <summary>
        /// Clears the three message properties; the indicator flags are left as they are.
        /// </summary>
        private void ExecuteClearErrorsCommand()
        {
            ErrorMessage = "";
            NewPinErrorMessage = "";
            GeneralErrorMessage = "";
        }

        /// <summary>
        /// Besides answering enabled or not, this recomputes the indicator flags each time it is
        /// queried. Example with MinLengthPin 4 and MaxLengthPin 8: new PIN "12a4" has the right
        /// length but a non-digit, so ShowNewPinBad and ShowConfirmPinBad are both true and the
        /// command stays disabled.
        /// </summary>
        private bool CanExecuteUnblockPinCommand(Object parameter)
        {
            // Returning early here leaves the indicator flags unchanged while an unblock runs.
            if (isUnblockPinExecuting)
            {
                Log.Debug("Unblock PIN already executing");
                return false;
            }
            Object[] parameters = (Object[])parameter;
            SecureString pinNumberString = ((PasswordBox)parameters[0]).SecurePassword;
            SecureString newPinNumberString = ((PasswordBox)parameters[1]).SecurePassword;
            SecureString confirmPinNumberString = ((PasswordBox)parameters[2]).SecurePassword;

            ShowNewPinGood = newPinNumberString.Length >= MainViewModel.ClientConfiguration.MinLengthPin && newPinNumberString.Length <= MainViewModel.ClientConfiguration.MaxLengthPin &&
                    StringUtils.SecureStringContainsOnly(newPinNumberString, StringUtils.NumericalCharacters);
            ShowNewPinBad = !ShowNewPinGood;

            // The confirmation is only marked good when the new PIN itself is valid, so a matching
            // but invalid confirmation still shows as bad.
            ShowConfirmPinGood = ShowNewPinGood && StringUtils.IsSecureStringEqual(newPinNumberString, confirmPinNumberString);
            ShowConfirmPinBad = !showConfirmPinGood;

            // The PUK is only required to be non-empty; its length and value are checked by the
            // card, which reports CKR_PIN_LEN_RANGE or CKR_PIN_INCORRECT.
            if (showNewPinGood && showConfirmPinGood && pinNumberString.Length > 0)
            {
                return true;
            }

            return false;
        }

        private void ExecuteUnblockPinCommand(Object parameter)
        {
            try
            {
                isUnblockPinExecuting = true;
                Log.Debug("Executing unblock PIN");
                Object[] parameters = (Object[])parameter;
                // The confirmation box is not read here because CanExecuteUnblockPinCommand
                // already required it to equal the new PIN.
                SecureString pukNumberString = ((PasswordBox)parameters[0]).SecurePassword;
                SecureString newPinNumberString = ((PasswordBox)parameters[1]).SecurePassword;

                var token = MainViewModel.GetActiveToken(false)?.Token;
                // With no active token nothing is attempted and no message is shown; only the
                // executing flag is reset.
                if (token != null)
                {
                    try
                    {
                        // The new PIN is passed before the PUK.
                        token.UnblockPIN(PinType.PIN1, newPinNumberString, pukNumberString);
                        MainViewModel.DisplayNotification(Properties.Resources.UnblockPin_UnblockedTitle, Properties.Resources.UnblockPin_Pin1Unblocked, NotificationType.Information, false);
                        // The return still runs both finally blocks, so the strings are disposed
                        // and the flag is cleared after the callback.
                        unblockPinComplete();
                        return;
                    }
                    catch (Pkcs11Exception pe)
                    {
                        Log.Error("Error while unblocking PIN: {0}", pe.Message, pe);
                        switch (pe.RV)
                        {
                            // Can only get incorrect PUK when Unblocking PIN
                            case CKR.CKR_PIN_INCORRECT:
                                {
                                    // After a wrong PUK the token flags are read again; if
                                    // SoPinFinalTry is set, the message warns that the next wrong
                                    // PUK is the last attempt.
                                    if (token.GetTokenFlags(PinType.PIN1).SoPinFinalTry)
                                    {
                                        ErrorMessage = Properties.Resources.Unblock_WrongPukFinalTry;
                                    }
                                    else
                                    {
                                        ErrorMessage = Properties.Resources.Unblock_WrongPuk;
                                    }
                                    break;
                                }
                            // Can only get invalid PIN when Unblocking PIN
                            case CKR.CKR_PIN_INVALID:
                                // CKR_PIN_INVALID does not say which value was rejected, so the
                                // message goes to GeneralErrorMessage, not to the PUK-specific
                                // ErrorMessage.
                                GeneralErrorMessage = Properties.Resources.Unblock_InvalidPukOrPin1;
                                break;
                            case CKR.CKR_PIN_LOCKED:
                                ErrorMessage = Properties.Resources.Unblock_PukLocked;
                                break;
                            case CKR.CKR_PIN_LEN_RANGE:
                                ErrorMessage = Properties.Resources.Unblock_PukBadLength;
                                break;
                            default:
                                // Any other return code gets a generic card error.
                                ErrorMessage = Properties.Resources.General_UnexpectedCardError;
                                break;
                        }
                        // On failure the completion callback is not called.
                        return;
                    }
                    finally
                    {
                        // These finally blocks run only when a token was found, because the
                        // strings are disposed inside that branch.
                        if (pukNumberString != null)
                        {
                            pukNumberString.Dispose();
                        }
                        if (newPinNumberString != null)
                        {
                            newPinNumberString.Dispose();
                        }
                    }
                }
            }
            finally
            {
                isUnblockPinExecuting = false;
            }
        }
    }
}
