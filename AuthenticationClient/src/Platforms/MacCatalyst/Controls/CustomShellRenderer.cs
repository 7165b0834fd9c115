using Microsoft.Maui.Controls.Platform.Compatibility;

namespace AuthenticationClient.Platforms.MacCatalyst.Controls;

/// <summary>
/// The Shell renderer the app uses on macOS 15 and later, where the tab menu is drawn by Shell
/// itself; AppShell hides the tab bar.
/// </summary>
public class CustomShellRenderer : ShellRenderer
{
}
