using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.VisualTree;
using PelbeTec.Client.App.Services;
using PelbeTec.Client.App.ViewModels;
using PelbeTec.Paper;

namespace PelbeTec.Client.App.Views;

public partial class ExamView : UserControl
{
    public ExamView()
    {
        InitializeComponent();
        QuestionNav.Navigated += OnNavigated;
        // A new view model recomputes progress against its own session.
        DataContextChanged += (_, _) => UpdateProgress();
        if (DataContext is MainWindowViewModel vm)
        {
            vm.State.PropertyChanged += (_, _) => UpdateProgress();
            vm.Session.PropertyChanged += (_, _) => UpdateProgress();
            UpdateProgress();
        }
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        // Pointer-down at window level: scroll the pointer's element into
        // view if it's covered by the top toolbar or lives below the
        // viewport. Catches chrome controls (View Score, Terminate, the
        // mini-mic) that might fall off the top of the scroll on short
        // windows.
        topLevel.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent,
            OnPointerPressed,
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: false);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Removed with the same event and delegate so the window stops routing presses to a
        // detached view.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is not null)
            topLevel.RemoveHandler(Avalonia.Input.InputElement.PointerPressedEvent, OnPointerPressed);
        base.OnDetachedFromVisualTree(e);
    }

    private void OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        var source = e.Source as Control;
        if (source is null) return;

        // TranslatePoint returns null when the source shares no visual ancestor with MainScroll,
        // so presses outside it are ignored.
        var topRel = source.TranslatePoint(new Avalonia.Point(0, 0), MainScroll);
        if (topRel is null) return;

        // Y is measured from the top of the scroll viewport; an element at Y 120 is under the 180
        // inset and counts as covered, as does one at or past the viewport height.
        bool belowViewport    = topRel.Value.Y >= MainScroll.Viewport.Height;
        bool coveredByToolbar = topRel.Value.Y < ChromeTopInset;
        if (belowViewport || coveredByToolbar)
        {
            // Posted at Background priority so the press itself is handled before the scroll moves
            // the element away from the pointer.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => source.BringIntoView(),
                Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    // Toolbar height plus breathing room, so elements under the top
    // chrome are treated as covered.
    private const double ChromeTopInset = 180;

    private void OnNavigated(object? sender, int idx)
    {
        UpdateProgress();
        FocusCurrentOption();
    }

    /// <summary>
    /// Move keyboard focus to the first radio/checkbox in the current
    /// panel so <c>wp-radio-card</c> on-focus highlight kicks in immediately
    /// on prev/next.
    ///
    /// <para>Handles PanelHost's Flip-then-Fade transition layered on top
    /// of the panel switch — the focused visual may live in the about-to-
    /// -be-swapped panel during the first ticks. Attempts at staggered
    /// delays cover the swap.</para>
    /// </summary>
    private void FocusCurrentOption()
    {
        // Move-to-focus path. Three attempts spaced past PanelHost's flip
        // swap window (~250ms) so the focused visual is stable by the time
        // the panel finishes transitioning.
        Avalonia.Threading.DispatcherTimer.RunOnce(() => TryFocus(), TimeSpan.FromMilliseconds(50));
        Avalonia.Threading.DispatcherTimer.RunOnce(() => TryFocus(), TimeSpan.FromMilliseconds(300));
        Avalonia.Threading.DispatcherTimer.RunOnce(() => TryFocus(), TimeSpan.FromMilliseconds(700));
    }

    private void TryFocus()
    {
        // Each timed attempt does nothing unless the panel currently hosts a QuestionView.
        if (MainPanel.Child is not QuestionView qv) return;

        // Prefer a checked-but-unfocused option (refocusing puts the ring
        // back on what's already chosen). When nothing's checked yet, fall
        // back to the first radio/checkbox in panel order.
        ItemsControl? host = qv.FindControl<ItemsControl>("ChoicesHost")
                          ?? qv.FindControl<ItemsControl>("SubPartsHost");
        Avalonia.Input.IInputElement? checkedTarget  = null;
        Avalonia.Input.IInputElement? firstInputTarget = null;
        if (host is not null)
        {
            foreach (object? rawItem in host.Items)
            {
                if (rawItem is not QuestionOptionVm opt) continue;
                // No container means the item has no realized visual yet, so it is skipped.
                var container = host.ContainerFromItem(rawItem);
                if (container is not Avalonia.Visual vis) continue;
                var input = vis.GetVisualDescendants()
                    .OfType<Avalonia.Input.IInputElement>()
                    .FirstOrDefault(c => c is RadioButton or CheckBox);
                if (input is null) continue;
                // Keeps the first input in panel order while the loop goes on looking for a
                // checked one.
                firstInputTarget ??= input;
                // An option with no Select counts as unchecked.
                if ((opt.Select?.Checked ?? false))
                {
                    checkedTarget = input;
                    break;
                }
            }
        }

        Avalonia.Input.IInputElement? target = checkedTarget ?? firstInputTarget;
        if (target is null) return;

        // Scrolls only when focus was accepted, so a refused focus leaves the scroll position
        // alone.
        if (target.Focus())
        {
            // Bring the focused control into view so the on-screen ring
            // is actually visible — without this the move-to-focus fires
            // after scroll-to-top and the new option can sit below the
            // viewport.
            if (target is Control visTarget)
                visTarget.BringIntoView();
        }
    }

    private void UpdateProgress()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // Progress counts questions across every part, not just the active one.
        int total    = vm.Session.AllQuestions.Count;
        int answered = 0;
        foreach (var q in vm.Session.AllQuestions)
            if (vm.State.IsAnswered(q.Part, q.Number)) answered++;
        // The cast avoids integer division: 12 of 40 answered gives 0.3, not 0. An empty session
        // gives 0 instead of a NaN from 0 / 0.
        double fraction = total == 0 ? 0 : (double)answered / total;
        // The fraction scales the width of the bar's containing track.
        double trackWidth = ProgressBar.Parent is Control track ? track.Bounds.Width : 0;
        ProgressBar.Width = fraction * trackWidth;
    }

    // Card for one exam part: title with an optional timer pill, a wrap
    // of question cells and the answered/flagged summary line.
    private static Control BuildPartCard()
    {
        var card = new Border();
        card.Classes.Add("part-card");
        // The card and its timer pill both take the active class from the same IsActive flag of
        // the part item.
        card.BindClass("active", new Binding("IsActive"), null);

        var stack = new StackPanel { Spacing = 10 };
        card.Child = stack;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        stack.Children.Add(header);

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 0);
        title.Classes.Add("part-title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var timerPill = new Border();
        Grid.SetColumn(timerPill, 1);
        timerPill.Classes.Add("timer-pill");
        timerPill.BindClass("active", new Binding("IsActive"), null);
        // With HasTimer false the pill is hidden and the Auto column gives the title the full
        // header width.
        timerPill.Bind(IsVisibleProperty, new Binding("HasTimer"));
        header.Children.Add(timerPill);

        var timerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        timerPill.Child = timerRow;
        timerRow.Children.Add(new TextBlock { Text = "🕐" });
        var timerText = new TextBlock();
        timerText.Bind(TextBlock.TextProperty, new Binding("TimerText"));
        timerRow.Children.Add(timerText);

        var cells = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<QuestionViewModel>((_, _) => BuildNavCell()),
        };
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Questions"));
        stack.Children.Add(cells);

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        stack.Children.Add(footer);

        var answeredText = new TextBlock();
        Grid.SetColumn(answeredText, 0);
        answeredText.Classes.Add("muted");
        answeredText.Bind(TextBlock.TextProperty, new Binding("AnsweredText"));
        footer.Children.Add(answeredText);

        var flaggedText = new TextBlock();
        Grid.SetColumn(flaggedText, 1);
        flaggedText.Classes.Add("muted");
        flaggedText.Bind(TextBlock.TextProperty, new Binding("FlaggedText"));
        footer.Children.Add(flaggedText);

        return card;
    }

    // One question cell; clicking it navigates to that question.
    private static Control BuildNavCell()
    {
        var cell = new Button { FontSize = 13 };
        cell.Classes.Add("nav-cell");
        cell.BindClass("answered", new Binding("IsAnswered"), null);
        cell.BindClass("flagged", new Binding("IsFlagged"), null);
        cell.BindClass("current", new Binding("IsCurrent"), null);
        // Locked questions disable the cell, so its command cannot run for them.
        cell.Bind(IsEnabledProperty, new Binding("!IsLocked"));
        cell.Bind(ContentControl.ContentProperty, new Binding("Number"));
        // The cell's DataContext is the question, so the command is looked up on the DataContext
        // of the nearest UserControl ancestor.
        cell.Bind(Button.CommandProperty, new Binding("DataContext.GoToQuestionCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // The empty binding passes the cell's own question view model as the command parameter.
        cell.Bind(Button.CommandParameterProperty, new Binding());
        return cell;
    }
}
