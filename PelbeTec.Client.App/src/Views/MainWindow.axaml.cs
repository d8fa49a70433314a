using Avalonia.Controls;

namespace PelbeTec.Client.App.Views;

/// <summary>The one window: shows the screen of its MainWindowViewModel (connect, sign in, subjects, waiting, exam, result).</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
