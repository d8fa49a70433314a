using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace PelbeTec.Server.App.Converters;

/// <summary>A count of 0 gives true: shows the empty-state panel.</summary>
public sealed class CountToEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is int n && n == 0;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>True gives the column width in the parameter (or *), false a zero width.</summary>
public sealed class BoolToColumnWidthConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? GridLength.Parse(parameter as string ?? "*") : new GridLength(0);
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
