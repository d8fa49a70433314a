/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PelbeTec.Hosting;

namespace PelbeTec.Server.App.Views;

public partial class SubjectDetailView : UserControl
{
    public SubjectDetailView()
    {
        // Builds the control tree from that markup.
        InitializeComponent();
    }
}
