/*
 * Maps a view model to its view by renaming the type's full name, e.g.
 * App.ViewModels.HomeViewModel to App.Views.HomeView, and creating that type from this assembly;
 * an unknown name is shown as text.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App;

/// <summary>Shows a <c>…ViewModels.XViewModel</c> with its <c>…Views.XView</c>.</summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null) return null;
        var name = data.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        var type = typeof(ViewLocator).Assembly.GetType(name);
        return type != null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
