/*
 * Avalonia user control code-behind; its constructor only loads the layout from its paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Client.App.ViewModels;

namespace PelbeTec.Client.App.Views;

public partial class ConnectView : UserControl
{
    /// <summary>
    /// Without InitializeComponent the XAML content is never built, so the control appears empty.
    /// </summary>
    public ConnectView() => InitializeComponent();
}
