using System.Globalization;
using Common.Models;
using Lang = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Helpers.Converters;

/// <summary>
/// A level of assurance as its text: "Level n", or unknown for Undefined.
/// </summary>
public class LevelOfAssuranceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var level = value as LevelOfAssuranceType? ?? LevelOfAssuranceType.Undefined;
        return level == LevelOfAssuranceType.Undefined ? Lang.LevelOfAssurance_Undefined : string.Format(Lang.LevelOfAssurance_Level, (int)level);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
