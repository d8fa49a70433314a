/*
 * Builds parts of the exam view's question navigator: an empty wrapping panel, a button for each
 * navigation cell, and a stack panel with fixed spacing. Each cell button gets its look from style
 * classes that follow the cell's Answered, Flagged and Current flags. Its enabled state comes from
 * CanJump and its label from DisplayText. Clicking it runs a command found on the data context of
 * the nearest enclosing UserControl, and the cell itself is passed as the command parameter. Each
 * Build method returns a new control on every call and passes its service provider to the
 * bindings.
 */
#pragma warning disable 169, 219, 414
namespace PelbeTec.Client.App.Views
{
    /// <summary>
    /// ExamView
    /// </summary>
    public partial class ExamView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Fills in an existing ExamView instance rather than creating one, so the caller decides
        /// when the target is built.
        /// </summary>
        private static void PopulateOverrides(ExamView target)
        {
        	// When fl is set it takes over and the fallback below never runs, so the two paths are
        	// exclusive.
        	if (fl is not null) {
        		fl(target);
        		return;
        	}
            // The fallback passes fo a root service provider created with a null parent provider,
            // together with the same target.
            fo(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), target);
        }
        private partial class XamlClosure_4
        {
            public static global::System.Object Build_1(global::System.IServiceProvider param)
            {
                // Nothing is set on this WrapPanel, so it keeps the default horizontal orientation
                // and wraps its children into new rows when a row runs out of width.
                var @parent = new global::Avalonia.Controls.WrapPanel();
                ((global::System.ComponentModel.ISupportInitialize)(@parent)).BeginInit();
                ((global::System.ComponentModel.ISupportInitialize)(@parent)).EndInit();
                return @parent;
            }
            /// <summary>
            /// Creates one cell button. All its bindings read from the button's data context, so
            /// they resolve only once a NavCellViewModel is assigned as that context.
            /// </summary>
            public static global::System.Object Build_2(global::System.IServiceProvider param)
            {
                var @parent = new global::Avalonia.Controls.Button();
                ((global::System.ComponentModel.ISupportInitialize)(@parent)).BeginInit();
                {
                    (((@parent as global::Avalonia.Controls.Button)?.Classes) ?? throw new global::System.NullReferenceException()).Add("nav-cell");
                    // BindClass adds or removes the class as the bool changes. For example,
                    // Answered true and Flagged false leaves the button with the classes nav-cell
                    // and answered. The three class bindings are independent, so a cell can carry
                    // answered, flagged and current at the same time.
                    global::Avalonia.StyledElementExtensions.BindClass(@parent, "answered", ((global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("Answered", static o => ((global::PelbeTec.Client.App.ViewModels.NavCellViewModel)o).Answered, null, typeof(bool)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())).ProvideValue(param), null);
                    global::Avalonia.StyledElementExtensions.BindClass(@parent, "flagged", ((global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("Flagged", static o => ((global::PelbeTec.Client.App.ViewModels.NavCellViewModel)o).Flagged, null, typeof(bool)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())).ProvideValue(param), null);
                    global::Avalonia.StyledElementExtensions.BindClass(@parent, "current", ((global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("Current", static o => ((global::PelbeTec.Client.App.ViewModels.NavCellViewModel)o).Current, null, typeof(bool)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())).ProvideValue(param), null);
                    // With CanJump false the button is disabled, so its command cannot be invoked
                    // from that cell.
                    @parent.Bind(global::Avalonia.Input.InputElement.IsEnabledProperty, ((global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("CanJump", static o => ((global::PelbeTec.Client.App.ViewModels.NavCellViewModel)o).CanJump, null, typeof(bool)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())).ProvideValue(param));
                    @parent.Bind(global::Avalonia.Controls.ContentControl.ContentProperty, ((global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("DisplayText", static o => ((global::PelbeTec.Client.App.ViewModels.NavCellViewModel)o).DisplayText, null, typeof(string)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())).ProvideValue(param));
                    ((global::Avalonia.Controls.Primitives.TemplatedControl)@parent).FontSize = 13d;
                    // Walks up to the nearest UserControl ancestor (level 0) and reads its
                    // DataContext. The path only continues if that context is a
                    // MainWindowViewModel, which supplies NavigateToQuestionCommand. This lets
                    // every cell share one command without each cell view model holding a
                    // reference to it.
                    @parent.Bind(global::Avalonia.Controls.Button.CommandProperty, ((global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::PelbeTec.Client.App.ViewModels.MainWindowViewModel>().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("NavigateToQuestionCommand", static o => ((global::PelbeTec.Client.App.ViewModels.MainWindowViewModel)o).NavigateToQuestionCommand, null, typeof(global::System.Windows.Input.ICommand)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())).ProvideValue(param));
                    // A binding with no path yields the button's own data context, so the command
                    // receives the clicked cell's view model.
                    @parent.Bind(global::Avalonia.Controls.Button.CommandParameterProperty, ((global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension)new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension()).ProvideValue(param));
                }
                ((global::System.ComponentModel.ISupportInitialize)(@parent)).EndInit();
                return @parent;
            }
            /// <summary>
            /// Creates a vertical StackPanel with a 12-pixel gap between its children.
            /// </summary>
            public static global::System.Object Build_3(global::System.IServiceProvider param)
            {
                var @parent = new global::Avalonia.Controls.StackPanel();
                ((global::System.ComponentModel.ISupportInitialize)(@parent)).BeginInit();
                {
                    // This value is set at Template priority, so it overrides Style setters, but a
                    // local value set on the panel would still override it.
                    @parent.SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 12d, global::Avalonia.Data.BindingPriority.Template);
                }
                ((global::System.ComponentModel.ISupportInitialize)(@parent)).EndInit();
                return @parent;
            }
        }
    }
}
