using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using PelbeTec.Shared;

namespace PelbeTec.Hosting.Localization;

/// <summary>
/// <c>Converter={loc:Fmt key}</c>: a converter that formats the bound value with the template of
/// <c>key</c> (<c>Loc.F(key, value)</c>). Needs nothing from the service provider.
/// </summary>
public sealed class FmtExtension : MarkupExtension, IValueConverter
{
    public FmtExtension(string key) => Key = key;

    public string Key { get; }

    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Loc.F(Key, value ?? "");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}
