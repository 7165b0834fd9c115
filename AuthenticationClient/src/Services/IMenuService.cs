/*
 * Declares async setup of a menu for a given ContentPage, and a later refresh of it.
 */
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace AuthenticationClient.Services;

public interface IMenuService
{
    Task InitializeMenuAsync(ContentPage contentPage);

    Task RefreshMenuAsync();
}
