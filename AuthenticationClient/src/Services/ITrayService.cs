/*
 * Declares tray setup, a settable click callback, and hiding or showing the application.
 */
namespace AuthenticationClient.Services;

public interface ITrayService
{
    void Initialize();

    Action ClickHandler { get; set; }

    void HideApplication();

    void ShowApplication();
}
