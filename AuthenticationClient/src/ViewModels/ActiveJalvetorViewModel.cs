/*
 * Shows the certificates held by one card (token) and announces when the user switches to another
 * connected card. Navigation passes in the active token and the list of connected tokens, and the
 * token received is remembered as the starting one. Each run of InitializeAsync first broadcasts
 * an AppActiveTokenChangedMessage if the active token is set and differs from the starting one. It
 * then rebuilds TokenContent from that token's certificates and their statuses. Runs are started
 * by the constructor, by navigation and by picking another connected token.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AuthenticationClient.Helpers.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Common.Services;
using Tokens.Models;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using AuthenticationClient.Models;
using AuthenticationClient.Services;
using Microsoft.Maui.Controls;

namespace AuthenticationClient.ViewModels;

public partial class ActiveJalvetorViewModel : BaseViewModel, IQueryAttributable
{
    private readonly ILocalConfigurationService localConfigurationService;
    private readonly ILogger logger;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTokenChanged))]
    public TokenInfo activeTokenInfo;
    [ObservableProperty]
    private List<CredentialInfo> tokenContent;
    [ObservableProperty]
    private List<TokenInfo> connectedTokens;

    /// <summary>
    /// The token the page was navigated with. It is set only in ApplyQueryAttributes and is what
    /// HasTokenChanged compares against.
    /// </summary>
    private TokenInfo previousToken;

    public bool HasTokenChanged
    {
        // False when no token is active, so a null selection neither broadcasts nor reloads.
        get => ActiveTokenInfo != null && ActiveTokenInfo != previousToken;
    }

    public ActiveJalvetorViewModel(ILocalConfigurationService localConfigurationService, ILogger logger, IMenuService menuService)
        : base(menuService)
    {
        this.localConfigurationService = localConfigurationService;
        this.logger = logger;

        // Runs off the UI thread. No token is set yet at this point, so both steps of
        // InitializeAsync are skipped.
        Task.Run(async () =>
        {
            await InitializeAsync();
        });
    }

    /// <summary>
    /// A card picked in the list of connected cards (another one than the page was opened with):
    /// its credentials are listed and it is sent on as the app's active card.
    /// </summary>
    partial void OnActiveTokenInfoChanged(TokenInfo value)
    {
        // Selections that are not in ConnectedTokens are ignored, and so is going back to the
        // starting token.
        if (HasTokenChanged && ConnectedTokens?.Contains(value) == true)
        {
            _ = InitializeAsync();
        }
    }

    private async void ProcessTokenChanged(TokenInfo selectedToken)
    {
        logger.LogDebug("AppActiveTokenChangedMessage: ActiveToken changed");

        // Sent through the process-wide messenger, so every recipient registered for
        // AppActiveTokenChangedMessage receives the new card.
        WeakReferenceMessenger.Default.Send(new AppActiveTokenChangedMessage(selectedToken));
    }

    public async void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.Count > 0)
        {
            // Once any query is given, both keys are required: a missing key throws
            // KeyNotFoundException, and a value of another type becomes null.
            ActiveTokenInfo = query["activeTokenInfo"] as TokenInfo;
            ConnectedTokens = query["connectedTokens"] as List<TokenInfo>;
            // Taken after the token is set, so the card the page was opened with counts as
            // unchanged and is only listed, not broadcast.
            previousToken = activeTokenInfo;
            // Cleared so that a later call with the same, now empty, dictionary skips these
            // assignments and only re-initializes.
            query.Clear();
        }

        Task.Run(async () =>
        {
            await InitializeAsync();
        });
    }

    public async Task InitializeAsync()
    {
        if (HasTokenChanged)
        {
            ProcessTokenChanged(ActiveTokenInfo);
        }

        if (activeTokenInfo != null)
        {
            // Built apart and then set, so the page is told of the whole list and two runs at
            // once cannot add to the same list.
            var content = new List<CredentialInfo>();

            // Each entry of Certificates holds a group of certificates. All groups are flattened
            // into one list, with one CredentialInfo per certificate.
            foreach (var certs in activeTokenInfo.Certificates!)
            {
                foreach (var c in certs.Value)
                {
                    Common.Models.CertificateStatus status = null;
                    // Statuses are keyed by lowercase thumbprint. With no status map or no
                    // matching entry, Status stays null.
                    activeTokenInfo.CertificateStatuses?.TryGetValue(c.Thumbprint.ToLower(), out status);


                    content.Add(new CredentialInfo
                    {
                       SubjectName = Common.Helpers.CertificateHelper.GetCommonName(c),
                       IssuerName = Common.Helpers.CertificateHelper.GetCommonNameAndIssuer(c).Issuer,
                       PersonIdentifier =  Common.Helpers.CertificateHelper.GetPersonIdentifier(c),
                       Organisation = Common.Helpers.CertificateHelper.GetOrganizationName(c),
                       CreatedDate = c.NotBefore,
                       ExpireDate =  c.NotAfter,
                       Status = status,
                       Certificate = c
                    });
                }
            }
            TokenContent = content;
        }
    }
}
