/*
 * Wraps the process-wide TokenManager singleton. Initialize loads it with the local configuration
 * and relays its TokensChanged event as this service's own event. Token lists are handed out with
 * this service's logger set on each token.
 */
using Common.Models;
using Common.Services;
using Microsoft.Extensions.Logging;
using Tokens;
using Tokens.Implementations;
using Tokens.Services;

namespace AuthenticationClient.Services;

/// <summary>
/// The app's card service over TokenManager.Instance, set up with the local configuration; the
/// tokens it hands out log through the app's logger.
/// </summary>
public class CardManagementService : ICardManagementService
{
    private readonly ILocalConfigurationService localConfigurationService;
    private readonly ILogger logger;

    public CardManagementService(ILocalConfigurationService localConfigurationService, ILogger logger)
    {
        this.localConfigurationService = localConfigurationService;
        this.logger = logger;
    }

    public bool IsInitialized => TokenManager.Instance.IsInitialized();

    public event EventHandler? TokensChanged;

    public void Initialize()
    {
        // Detaching before attaching keeps a single subscription however often Initialize runs, so
        // each token change is raised only once.
        TokenManager.Instance.TokensChanged -= OnTokensChanged;
        TokenManager.Instance.Initialize(localConfigurationService);
        TokenManager.Instance.TokensChanged += OnTokensChanged;
    }

    public List<ReaderInfo> GetAvailableReaders(bool withTokenPresent = false)
    {
        return TokenManager.Instance.GetAvailableReaders(withTokenPresent);
    }

    public List<IToken> GetAvailableTokens(bool refresh = false)
    {
        var tokens = TokenManager.Instance.GetAvailableTokens(refresh);
        tokens?.ForEach(token => token.Logger = logger);
        return tokens!;
    }

    private void OnTokensChanged(object? sender, EventArgs args)
    {
        // Raised with this service as the sender, not the manager.
        TokensChanged?.Invoke(this, args);
    }
}
