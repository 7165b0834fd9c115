using Common.Models;
using Tokens.Implementations;

namespace Tokens.Services;

/// <summary>
/// Service interface for managing tokens.
/// </summary>
public interface ICardManagementService
{
    /// <summary>
    /// Identifies whether the service is initialized.
    /// </summary>
    public bool IsInitialized { get; }

    /// <summary>
    /// Event raised when the token (or card reader) connection has changed.
    /// </summary>
    public event EventHandler TokensChanged;

    /// <summary>
    /// Initializes the token service.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Returns available account card readers.
    /// </summary>
    List<ReaderInfo> GetAvailableReaders(bool withTokenPresent = false);

    /// <summary>
    /// Returns available tokens.
    /// </summary>
    List<IToken> GetAvailableTokens(bool refresh = false);
}
