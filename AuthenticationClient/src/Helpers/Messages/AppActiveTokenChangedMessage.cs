using CommunityToolkit.Mvvm.Messaging.Messages;
using Tokens.Models;

namespace AuthenticationClient.Helpers.Messages;

/// <summary>
/// Sent when the card holder picks another connected card as the active one.
/// </summary>
public class AppActiveTokenChangedMessage(TokenInfo value) : ValueChangedMessage<TokenInfo>(value)
{
}
