using System.Globalization;
using Common.Models;
using Lang = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Helpers.Converters;

/// <summary>
/// A certificate's revocation status as the text shown for it (resource "RevocationStatus_" +
/// status); no status reads as Undefined.
/// </summary>
public class RevocationStatusConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var status = (value as RevocationStatus)?.Status ?? CredentialStatus.Undefined;
        return Lang.ResourceManager.GetString("RevocationStatus_" + status, Lang.Culture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
