/*
 * Avalonia user control whose code-behind does nothing beyond building its markup-defined content
 * when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using PelbeTec.Hosting.Localization;
namespace PelbeTec.Client.App.Views
{
    public partial class SubjectListView : UserControl
    {
        public SubjectListView()
        {
            // Controls declared in the markup are not available until this call has run.
            this.InitializeComponent();
        }
    }

}
