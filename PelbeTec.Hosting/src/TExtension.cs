using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace PelbeTec.Hosting.Localization;

/// <summary>
/// <c>{loc:T key}</c>: the text of <c>key</c> in the current language, as a one-way binding to
/// <see cref="LocSource"/>, so it follows <c>Loc.SetLanguage</c>. Needs nothing from the service
/// provider, so code may pass null or an empty one.
/// </summary>
public sealed class TExtension : MarkupExtension
{
    public TExtension(string key) => Key = key;

    public string Key { get; }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding($"[{Key}]") { Source = LocSource.Instance, Mode = BindingMode.OneWay };
}
