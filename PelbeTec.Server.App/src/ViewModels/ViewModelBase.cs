using CommunityToolkit.Mvvm.ComponentModel;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Base of the page and section view models; the ViewLocator maps each to its view.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
