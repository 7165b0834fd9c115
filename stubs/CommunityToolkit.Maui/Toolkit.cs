// Stand-in for CommunityToolkit.Maui (not served here): UseMauiCommunityToolkit and the converters
// the app's XAML names, under the toolkit's XML namespace.
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]

namespace CommunityToolkit.Maui
{
    /// <summary>
    /// UseMauiCommunityToolkit hands the builder back untouched, whereas the toolkit's own method
    /// also registers handlers and services, such as those for popups.
    /// </summary>
    public static class AppBuilderExtensions
    {
        /// <summary>The toolkit's converters need no registration; the builder is returned as it is.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Converters
{
    public enum MultiBindingCondition { None, All, Any, Exact, GreaterThan, LessThan }

    /// <summary>True when the number of true values meets the condition (None: no value is true).</summary>
    public class VariableMultiValueConverter : IMultiValueConverter
    {
        public MultiBindingCondition ConditionType { get; set; }

        public int Count { get; set; }

        public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            var trues = values.Count(value => value is true);
            return ConditionType switch
            {
                MultiBindingCondition.None => trues == 0,
                MultiBindingCondition.All => trues == values.Length,
                MultiBindingCondition.Any => trues > 0,
                MultiBindingCondition.Exact => trues == Count,
                MultiBindingCondition.GreaterThan => trues > Count,
                _ => trues < Count
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public enum OperatorType { NotEqual, Smaller, SmallerOrEqual, Equal, Greater, GreaterOrEqual }

    /// <summary>Compares the value with ComparingValue; gives TrueObject/FalseObject, or a bool when they are unset.</summary>
    public class CompareConverter : IValueConverter
    {
        public OperatorType ComparisonOperator { get; set; }

        public IComparable? ComparingValue { get; set; }

        public object? TrueObject { get; set; }

        public object? FalseObject { get; set; }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A value that is not IComparable counts as smaller than ComparingValue here, whereas
            // the toolkit's CompareConverter throws an ArgumentException for such a value.
            var order = value is IComparable comparable ? comparable.CompareTo(ComparingValue) : -1;
            var result = ComparisonOperator switch
            {
                OperatorType.NotEqual => order != 0,
                OperatorType.Smaller => order < 0,
                OperatorType.SmallerOrEqual => order <= 0,
                OperatorType.Equal => order == 0,
                OperatorType.Greater => order > 0,
                _ => order >= 0
            };
            return TrueObject == null && FalseObject == null ? result : result ? TrueObject : FalseObject;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class IsStringNotNullOrEmptyConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is string text && text.Length > 0;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
