/*
 * Pages through a list of user messages handed over by navigation, one message at a time, exposing
 * the current message, an "n / total" label and flags for moving backward or forward.
 * ApplyQueryAttributes stores the token info and message list, then starts InitializeAsync, which
 * shows the first message. The previous and next commands move a shared index within the list.
 * CloseAsync saves hidden-message hashes under the token's serial number and returns to the root
 * page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Common.Helpers;
using Common.Models.Api;
using Common.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tokens.Models;

namespace AuthenticationClient.ViewModels
{
    public partial class ShowMessagesViewModel : BaseViewModel, IQueryAttributable
    {
        readonly IPreferencesService preferencesService;
        readonly ILogger logger;
        /// <summary>
        /// Zero-based position of the shown message; the navigation commands keep it between 0 and
        /// userMessageIndexMax.
        /// </summary>
        int userMessageIndex;
        /// <summary>
        /// Last valid index (Count - 1); with three messages it is 2.
        /// </summary>
        int userMessageIndexMax;
        TokenInfo activeTokenInfo;
        UserMessageHelper userMessageHelper;
        [ObservableProperty]
        List<UserMessage> userMessages;
        [ObservableProperty]
        UserMessage currentUserMessage;
        [ObservableProperty]
        bool userMessageCanScrollBackward;
        [ObservableProperty]
        bool userMessageCanScrollForward;
        [ObservableProperty]
        string userMessageNavString;
        public ShowMessagesViewModel(IPreferencesService preferencesService, ILogger logger,
            Services.IMenuService menuService) : base(menuService)
        {
            this.preferencesService = preferencesService;
            this.logger = logger;
            userMessageHelper = new UserMessageHelper(preferencesService);
        }
        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            // An empty query leaves earlier state as it was; a non-empty one must contain both
            // keys.
            if (query.Count != 0)
            {
                activeTokenInfo = query["activeTokenInfo"] as TokenInfo;
                UserMessages = query["userMessages"] as List<UserMessage>;

                // Not awaited, so this method returns before the first message is set.
                _ = Task.Run(async () => await InitializeAsync());
            }
        }
        [RelayCommand]
        public async Task ShowPreviousMessageAsync()
        {
            // Clamped at zero: pressing back at index 0 leaves it at 0.
            userMessageIndex = userMessageIndex > 0 ? userMessageIndex - 1 : 0;
            CurrentUserMessage = UserMessages[userMessageIndex];
            UserMessageCanScrollBackward = userMessageIndex > 0;
            UserMessageCanScrollForward = userMessageIndex < userMessageIndexMax;
            SetCurrentMessageNumber();
        }
        [RelayCommand]
        public async Task ShowNextMessageAsync()
        {
            // Clamped at the end: with max 2, index 2 stays 2.
            userMessageIndex = userMessageIndex < userMessageIndexMax ?
                userMessageIndex + 1 : userMessageIndexMax;
            CurrentUserMessage = UserMessages[userMessageIndex];
            UserMessageCanScrollBackward = userMessageIndex > 0;
            UserMessageCanScrollForward = userMessageIndex < userMessageIndexMax;
            SetCurrentMessageNumber();
        }
        [RelayCommand]
        public async Task CloseAsync()
        {
            // Relies on activeTokenInfo having been set through ApplyQueryAttributes.
            await userMessageHelper.SaveHiddenMessageHashesAsync(
                activeTokenInfo.TokenSerialNumber,
                UserMessages);
            await NavigatePopToRootAsync();
        }
        public async Task InitializeAsync()
        {
            IsBusy = false;

            userMessageIndex = 0;
            // An empty list gives -1 here, and reading element 0 on the next line throws.
            userMessageIndexMax = UserMessages.Count - 1;
            CurrentUserMessage = UserMessages[userMessageIndex];
            UserMessageCanScrollBackward = false;
            UserMessageCanScrollForward = UserMessages.Count > 1;
            SetCurrentMessageNumber();
        }
        void SetCurrentMessageNumber()
        {
            // One-based for display: index 1 of three messages shows "2 / 3".
            UserMessageNavString = $"{userMessageIndex + 1} / {UserMessages.Count}";
        }
    }
}
