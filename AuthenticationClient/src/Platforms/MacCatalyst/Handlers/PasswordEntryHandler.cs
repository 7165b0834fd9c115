using Microsoft.Maui.Handlers;

namespace AuthenticationClient.Platforms.MacCatalyst.Handlers;

/// <summary>
/// The handler of the app's entries. They are all PIN fields, whose masking PinCodeEntryView and
/// PasswordEntry do themselves, so the platform's entry is used as it is.
/// </summary>
public class PasswordEntryHandler : EntryHandler
{
}
