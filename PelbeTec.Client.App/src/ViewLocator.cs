/*
 * Builds the control for a view model of the ViewModels namespace by reflection, turning a type
 * name such as PelbeTec.Client.App.ViewModels.XViewModel into PelbeTec.Client.App.Views.XView.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelbeTec.Client.App;

/// <summary>Shows a view model through the view of the same name (…ViewModels.XViewModel → …Views.XView).</summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        var name = data!.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        var type = Type.GetType(name);
        // A name with no matching type gives a text block showing that name instead of an
        // exception.
        return type is null ? new TextBlock { Text = name } : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ObservableObject && data.GetType().Namespace == typeof(ViewLocator).Namespace + ".ViewModels";
}
