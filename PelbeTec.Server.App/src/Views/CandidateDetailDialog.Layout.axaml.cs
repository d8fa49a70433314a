/*
 * Builds the candidate detail window's whole visual tree in code: a dock panel with a header on
 * top, a close button at the bottom, and a body that fills the rest. Almost every control is bound
 * by property path to the window's DataContext, and user-visible text comes from the TExtension
 * and FmtExtension localization extensions, which are called by hand through a small
 * service-provider class. The body stacks the paper view, an empty placeholder, the history
 * timeline and the violation panel in one cell, and bound visibility flags choose which one shows.
 * Most buttons run commands resolved by binding, but a few use Click handlers on this window. The
 * constructor must build the layout before it touches Web, because that field is assigned only
 * while the body is built.
 */
using PelbeTec.Hosting;
using PelbeTec.Hosting.Localization;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PelbeTec.Server.Core;

namespace PelbeTec.Server.App.Views;

public partial class CandidateDetailDialog : Window
{
    /// <summary>The paper (the candidate's answer sheet), built in <see cref="BuildLayout"/>.</summary>
    private WebHost Web = null!;

    public CandidateDetailDialog()
    {
        // Runs first because Web starts as null! and is assigned in BuildBody. Subscribing to
        // WebMessageReceived before this would throw a NullReferenceException.
        BuildLayout();
        Web.WebMessageReceived += OnWebMessage;
    }

    private void BuildLayout()
    {
        // One scope collects the name registrations made while the tree is built. It is attached
        // to the window and completed only after every child exists.
        var nameScope = new NameScope();

        Width = 780;
        Height = 660;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The window title is localized the same way as every other label, so it follows whatever
        // value TExtension provides for this key.
        Localize(this, TitleProperty, "srv.candidate_details");

        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;

        // Order matters in the DockPanel. Header and footer are docked first, and the body is
        // added last so that, by default, it fills the space left between them.
        root.Children.Add(BuildHeader());
        root.Children.Add(BuildFooter());
        root.Children.Add(BuildBody(nameScope));

        // BuildBody has registered "Web" by now, so attaching and completing the scope here lets
        // name lookups on the window find it.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private Control BuildHeader()
    {
        var header = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(header, Dock.Top);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("h2");
        // None of these bindings sets a source, so each path such as "Name" resolves against the
        // window's DataContext.
        BindTo(title, TextBlock.TextProperty, "Name");
        titleRow.Children.Add(title);

        var statusText = new TextBlock { Foreground = Resource("AccentDark"), FontWeight = FontWeight.SemiBold };
        BindTo(statusText, TextBlock.TextProperty, "StatusText");
        // The status text is wrapped in a "pill" Border. Its background brush is fetched once
        // here, so later changes to the resource are not followed.
        var statusPill = Pill(statusText, Resource("AccentSoft"));
        statusPill.VerticalAlignment = VerticalAlignment.Center;
        titleRow.Children.Add(statusPill);
        header.Children.Add(titleRow);

        var detailLine = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detailLine.Classes.Add("muted");
        BindTo(detailLine, TextBlock.TextProperty, "DetailLine");
        header.Children.Add(detailLine);

        var remaining = new TextBlock { Foreground = Resource("AccentDark"), FontWeight = FontWeight.SemiBold };
        BindTo(remaining, TextBlock.TextProperty, "RemainingTimeText");
        header.Children.Add(remaining);

        header.Children.Add(BuildActionsCard());

        var navRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };

        var answersButton = LocalizedButton("srv.answers", "nav");
        BindTo(answersButton, Button.CommandProperty, "ShowAnswersCommand");
        // The "!" prefix in the path negates the bound boolean. The button is disabled while its
        // own view is already the current one, so it cannot re-select that view.
        BindTo(answersButton, InputElement.IsEnabledProperty, "!IsAnswersView");
        navRow.Children.Add(answersButton);

        var historyButton = LocalizedButton("srv.exam_history", "nav");
        BindTo(historyButton, Button.CommandProperty, "ShowHistoryCommand");
        BindTo(historyButton, InputElement.IsEnabledProperty, "!IsHistoryView");
        navRow.Children.Add(historyButton);

        var violationButton = LocalizedButton("srv.handle_violation", "nav");
        BindTo(violationButton, Button.CommandProperty, "ShowViolationCommand");
        BindTo(violationButton, InputElement.IsEnabledProperty, "!IsViolationView");
        // Unlike the other two navigation buttons, this one can also be hidden entirely, through a
        // separate flag.
        BindTo(violationButton, Visual.IsVisibleProperty, "CanHandleViolation");
        navRow.Children.Add(violationButton);

        header.Children.Add(navRow);
        return header;
    }

    private Control BuildActionsCard()
    {
        var card = new Border { Padding = new Thickness(10), Margin = new Thickness(0, 4, 0, 0) };
        card.Classes.Add("card");
        // The whole card is hidden unless ShowActions is true. Inside it, each row and button also
        // has its own visibility flag.
        BindTo(card, Visual.IsVisibleProperty, "ShowActions");

        var content = new StackPanel { Spacing = 10 };
        card.Child = content;

        // Columns: the label takes its natural width, the minutes box takes all leftover width,
        // the quick-pick combo is fixed at 120 pixels, and the button takes its natural width.
        var addTimeRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(120, GridUnitType.Pixel),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        BindTo(addTimeRow, Visual.IsVisibleProperty, "CanAddTime");

        var addTimeLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(addTimeLabel, 0);
        Localize(addTimeLabel, TextBlock.TextProperty, "srv.add_time_2");
        addTimeRow.Children.Add(addTimeLabel);

        var minutesBox = new TextBox();
        Grid.SetColumn(minutesBox, 1);
        // Minutes are bound as raw text. The view model receives exactly what was typed, so
        // parsing and validation are its job.
        BindTo(minutesBox, TextBox.TextProperty, "AddMinutesText");
        Localize(minutesBox, TextBox.WatermarkProperty, "srv.minutes_2");
        addTimeRow.Children.Add(minutesBox);

        var quickBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(quickBox, 2);
        Localize(quickBox, ComboBox.PlaceholderTextProperty, "srv.quick");
        BindTo(quickBox, ItemsControl.ItemsSourceProperty, "QuickMinuteOptions");
        // SelectedItem is bound with the property's default mode. Picking a quick option reaches
        // the view model through SelectedQuickMinutes; this code does not copy it into the minutes
        // box.
        BindTo(quickBox, ComboBox.SelectedItemProperty, "SelectedQuickMinutes");
        addTimeRow.Children.Add(quickBox);

        var addButton = LocalizedButton("srv.add", "primary");
        Grid.SetColumn(addButton, 3);
        BindTo(addButton, Button.CommandProperty, "AddTimeCommand");
        addTimeRow.Children.Add(addButton);

        content.Children.Add(addTimeRow);

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var collectButton = LocalizedButton("srv.collect_paper");
        BindTo(collectButton, Button.CommandProperty, "CollectPaperCommand");
        BindTo(collectButton, Visual.IsVisibleProperty, "CanCollectPaper");
        buttonRow.Children.Add(collectButton);

        var resetButton = new Button();
        // The label comes from the view model rather than from a localization key, so the same
        // button can show different wording.
        BindTo(resetButton, ContentControl.ContentProperty, "ResetButtonText");
        // Reset, retake and import run Click handlers on this window instead of bound commands.
        resetButton.Click += OnReset;
        BindTo(resetButton, Visual.IsVisibleProperty, "CanReset");
        buttonRow.Children.Add(resetButton);

        var retakeButton = LocalizedButton("srv.delete_paper_and_retake", "danger");
        retakeButton.Click += OnRetake;
        BindTo(retakeButton, Visual.IsVisibleProperty, "CanRetake");
        buttonRow.Children.Add(retakeButton);

        var importButton = LocalizedButton("srv.import_offline_submission_stsub");
        importButton.Click += OnImportOffline;
        BindTo(importButton, Visual.IsVisibleProperty, "CanImportOffline");
        Localize(importButton, ToolTip.TipProperty, "srv.the_candidate_lost_connection_while_subm");
        buttonRow.Children.Add(importButton);

        content.Children.Add(buttonRow);

        var actionMessage = new TextBlock { Foreground = Resource("OkBrush") };
        BindTo(actionMessage, TextBlock.TextProperty, "ActionMessage");
        // The same path is bound a second time with IsNotNullOrEmpty, so the message line is
        // hidden whenever ActionMessage is null or "".
        BindTo(actionMessage, Visual.IsVisibleProperty, "ActionMessage", StringConverters.IsNotNullOrEmpty);
        content.Children.Add(actionMessage);

        return card;
    }

    private Control BuildFooter()
    {
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // Docked to the bottom and added before the body, so the body fills only the space above
        // it.
        DockPanel.SetDock(footer, Dock.Bottom);

        var closeButton = LocalizedButton("common.close");
        closeButton.Click += OnClose;
        footer.Children.Add(closeButton);

        return footer;
    }

    private Control BuildBody(NameScope nameScope)
    {
        // A plain Panel places all four cards in the same cell. Which one is seen depends on the
        // visibility flags alone; if two flags are true at once, the cards overlap.
        var body = new Panel();

        // ClipToBounds keeps the hosted web content inside the card's bounds.
        var webCard = new Border { Padding = new Thickness(0), ClipToBounds = true };
        webCard.Classes.Add("card");
        BindTo(webCard, Visual.IsVisibleProperty, "ShowPaperView");
        // The control is given the same "Web" name it is registered under in the scope, and the
        // instance is also kept in the field used by the constructor.
        Web = new WebHost { Name = "Web" };
        nameScope.Register("Web", Web);
        webCard.Child = Web;
        body.Children.Add(webCard);

        var emptyCard = new Border();
        emptyCard.Classes.Add("card");
        BindTo(emptyCard, Visual.IsVisibleProperty, "ShowNoPaperState");
        var emptyState = new StackPanel();
        emptyState.Classes.Add("empty-state");
        var emptyIcon = new TextBlock { Text = "🕒" };
        emptyIcon.Classes.Add("empty-icon");
        emptyState.Children.Add(emptyIcon);
        var emptyTitle = new TextBlock();
        emptyTitle.Classes.Add("empty-title");
        Localize(emptyTitle, TextBlock.TextProperty, "srv.no_paper_yet");
        emptyState.Children.Add(emptyTitle);
        var emptySub = new TextBlock();
        emptySub.Classes.Add("empty-sub");
        Localize(emptySub, TextBlock.TextProperty, "srv.the_candidate_has_not_entered_the");
        emptyState.Children.Add(emptySub);
        emptyCard.Child = emptyState;
        body.Children.Add(emptyCard);

        body.Children.Add(BuildHistoryCard());
        body.Children.Add(BuildViolationCard());

        return body;
    }

    private Control BuildHistoryCard()
    {
        var card = new Border { Padding = new Thickness(0), ClipToBounds = true };
        card.Classes.Add("card");
        BindTo(card, Visual.IsVisibleProperty, "IsHistoryView");

        var dock = new DockPanel();
        card.Child = dock;

        var summaryBar = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.Parse("#F7F9FC")),
            Padding = new Thickness(12, 8, 12, 8),
            BorderBrush = Resource("Border"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        DockPanel.SetDock(summaryBar, Dock.Top);
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindTo(summary, TextBlock.TextProperty, "HistorySummary");
        summary.Classes.Add("muted");
        summaryBar.Child = summary;
        dock.Children.Add(summaryBar);

        var timeline = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AnswerTimelineEntry>((entry, _) => CreateTimelineEntryView(entry)),
        };
        BindTo(timeline, ItemsControl.ItemsSourceProperty, "Timeline");
        // As the last DockPanel child, the scroll viewer fills the area below the summary bar, and
        // a long timeline scrolls there.
        dock.Children.Add(new ScrollViewer { Content = timeline });

        return card;
    }

    private Control BuildViolationCard()
    {
        var card = new Border();
        card.Classes.Add("card");
        BindTo(card, Visual.IsVisibleProperty, "IsViolationView");

        var content = new StackPanel { Spacing = 14, Margin = new Thickness(4) };
        // The whole violation panel scrolls, so the penalty buttons stay reachable when the window
        // is short.
        card.Child = new ScrollViewer { Content = content };

        var statusBox = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.Parse("#F7F9FC")),
            BorderBrush = Resource("Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
        };
        var statusPanel = new StackPanel { Spacing = 8 };
        statusBox.Child = statusPanel;

        var statusHeading = new TextBlock { FontWeight = FontWeight.SemiBold };
        Localize(statusHeading, TextBlock.TextProperty, "srv.current_status");
        statusPanel.Children.Add(statusHeading);

        var statusPills = new WrapPanel();
        var statusText = new TextBlock { FontWeight = FontWeight.SemiBold };
        BindTo(statusText, TextBlock.TextProperty, "StatusText");
        var statusPill = Pill(statusText, Resource("AccentSoft"));
        statusPill.Margin = new Thickness(0, 0, 8, 4);
        statusPills.Children.Add(statusPill);

        var noViolationText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#2E7D32")),
            FontWeight = FontWeight.SemiBold,
        };
        Localize(noViolationText, TextBlock.TextProperty, "srv.no_violation");
        var noViolationPill = Pill(noViolationText, new ImmutableSolidColorBrush(Color.Parse("#E6F4EA")));
        noViolationPill.Margin = new Thickness(0, 0, 8, 4);
        // The "!HasViolation" and "HasViolation" bindings on these two pills mean exactly one of
        // them is visible at any time.
        BindTo(noViolationPill, Visual.IsVisibleProperty, "!HasViolation");
        statusPills.Children.Add(noViolationPill);

        var violationText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#C62828")),
            FontWeight = FontWeight.SemiBold,
        };
        BindTo(violationText, TextBlock.TextProperty, "ViolationText");
        var violationPill = Pill(violationText, new ImmutableSolidColorBrush(Color.Parse("#FDECEC")));
        violationPill.Margin = new Thickness(0, 0, 8, 4);
        BindTo(violationPill, Visual.IsVisibleProperty, "HasViolation");
        statusPills.Children.Add(violationPill);
        statusPanel.Children.Add(statusPills);

        var scorePills = new WrapPanel();
        // Raw score is always shown. A null foreground leaves the text's brush unset, so it
        // inherits from its parent, while the deduction and final pills are shown only when
        // HasViolation is true.
        var rawScorePill = Pill(ScoreText("srv.raw_score", "RawScoreText", null), new ImmutableSolidColorBrush(Color.Parse("#EEF2F7")));
        rawScorePill.Margin = new Thickness(0, 0, 8, 4);
        scorePills.Children.Add(rawScorePill);

        var deductionPill = Pill(
            ScoreText("srv.deduction_2", "DeductionText", new ImmutableSolidColorBrush(Color.Parse("#C62828"))),
            new ImmutableSolidColorBrush(Color.Parse("#FDECEC")));
        deductionPill.Margin = new Thickness(0, 0, 8, 4);
        BindTo(deductionPill, Visual.IsVisibleProperty, "HasViolation");
        scorePills.Children.Add(deductionPill);

        var finalScorePill = Pill(
            ScoreText("srv.final_score_2", "FinalScoreText", new ImmutableSolidColorBrush(Color.Parse("#2E7D32"))),
            new ImmutableSolidColorBrush(Color.Parse("#E6F4EA")));
        finalScorePill.Margin = new Thickness(0, 0, 8, 4);
        BindTo(finalScorePill, Visual.IsVisibleProperty, "HasViolation");
        scorePills.Children.Add(finalScorePill);
        statusPanel.Children.Add(scorePills);

        var reason = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Visibility is bound to the raw reason, so an empty or null reason hides the line even
        // though its text is formatted.
        BindTo(reason, Visual.IsVisibleProperty, "ViolationReason", StringConverters.IsNotNullOrEmpty);
        reason.Classes.Add("muted");
        // A separate Binding is built so its Converter can be set first. FmtExtension receives
        // this binding and its Converter property as the target, and the object it returns becomes
        // the converter that formats the reason for display.
        var reasonBinding = new Binding("ViolationReason");
        reasonBinding.Converter = new FmtExtension("common.reason")
            .ProvideValue(new LocalizationTarget(reasonBinding, nameof(Binding.Converter))) as IValueConverter;
        // Set up through TextProperty, the converted reason is what the user sees; the visibility
        // binding above still tests the unconverted value.
        reason.Bind(TextBlock.TextProperty, reasonBinding);
        statusPanel.Children.Add(reason);

        content.Children.Add(statusBox);

        var penaltyPanel = new StackPanel { Spacing = 8 };

        var penaltyHeading = new TextBlock { FontWeight = FontWeight.SemiBold };
        Localize(penaltyHeading, TextBlock.TextProperty, "srv.apply_violation_penalty");
        penaltyPanel.Children.Add(penaltyHeading);

        var reasonBox = new TextBox();
        BindTo(reasonBox, TextBox.TextProperty, "ViolationReasonInput");
        Localize(reasonBox, TextBox.WatermarkProperty, "srv.violation_reason_optional_sent_to_the");
        penaltyPanel.Children.Add(reasonBox);

        var penaltyButtons = new WrapPanel();
        // Both deduction buttons depend on the same CanDeductScore flag. Stop and suspend each
        // have their own flag, and only suspend gets the "danger" class.
        penaltyButtons.Children.Add(PenaltyButton("srv.deduct_25_reprimand", "Deduct25Command", "CanDeductScore"));
        penaltyButtons.Children.Add(PenaltyButton("srv.deduct_50_warning", "Deduct50Command", "CanDeductScore"));
        penaltyButtons.Children.Add(PenaltyButton("srv.stop_no_deduction", "StopNoDeductionCommand", "CanStop"));
        penaltyButtons.Children.Add(PenaltyButton("srv.suspended_100", "SuspendCommand", "CanSuspend", "danger"));
        penaltyPanel.Children.Add(penaltyButtons);

        // Shown only while a violation is recorded, so there is always something to clear when it
        // is visible.
        var clearButton = LocalizedButton("srv.no_violation_clear_penalty", "primary");
        clearButton.HorizontalAlignment = HorizontalAlignment.Left;
        BindTo(clearButton, Button.CommandProperty, "ClearViolationCommand");
        BindTo(clearButton, Visual.IsVisibleProperty, "HasViolation");
        Localize(clearButton, ToolTip.TipProperty, "srv.cancels_all_deductions_if_the_candidate");
        penaltyPanel.Children.Add(clearButton);

        var penaltyNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        penaltyNote.Classes.Add("muted");
        Localize(penaltyNote, TextBlock.TextProperty, "srv.reprimand_warning_the_candidate_continue");
        penaltyPanel.Children.Add(penaltyNote);

        content.Children.Add(penaltyPanel);

        return card;
    }

    private static TextBlock ScoreText(string labelKey, string valuePath, IBrush? foreground)
    {
        // Builds one TextBlock from two runs: a localized label, then a bold value bound to
        // valuePath. For example, ("srv.raw_score", "RawScoreText", null) gives the label text
        // followed by the bound raw score.
        var text = new TextBlock();
        // Foreground is set only when a brush is passed, so a null argument leaves styling and
        // inheritance in charge.
        if (foreground != null)
            text.Foreground = foreground;

        var label = new Run();
        Localize(label, Run.TextProperty, labelKey);
        // The null-forgiving operator asserts Inlines exists; the second Add below relies on the
        // same collection.
        text.Inlines!.Add(label);

        var value = new Run { FontWeight = FontWeight.SemiBold };
        BindTo(value, Run.TextProperty, valuePath);
        text.Inlines.Add(value);

        return text;
    }

    private static Button PenaltyButton(string key, string commandPath, string visiblePath, params string[] classes)
    {
        // Extra style classes pass straight through to LocalizedButton. The margin gives spacing
        // between buttons inside the WrapPanel.
        var button = LocalizedButton(key, classes);
        button.Margin = new Thickness(0, 0, 6, 4);
        BindTo(button, Button.CommandProperty, commandPath);
        BindTo(button, Visual.IsVisibleProperty, visiblePath);
        return button;
    }

    private static Button LocalizedButton(string key, params string[] classes)
    {
        // Style classes are added in the order given; with no classes the button keeps its default
        // look. The content is then localized from the key.
        var button = new Button();
        foreach (var cssClass in classes)
            button.Classes.Add(cssClass);
        Localize(button, ContentControl.ContentProperty, key);
        return button;
    }

    private static Border Pill(Control child, IBrush? background)
    {
        // A null background, for example from a Resource lookup that found no brush, leaves the
        // border without a background brush.
        var pill = new Border { Background = background, Child = child };
        pill.Classes.Add("pill");
        return pill;
    }

    /// <summary>
    /// FindResource returns an object, and "as" turns any value that is not an IBrush into null
    /// rather than throwing. Each call reads the value once, with no dynamic resource link.
    /// </summary>
    private IBrush? Resource(string key) => this.FindResource(key) as IBrush;

    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null)
    {
        // With no Source or Mode set, the binding reads from the target's DataContext in the
        // property's default mode. The optional converter is applied only when given.
        target.Bind(property, new Binding(path) { Converter = converter });
    }

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // TExtension may return either a binding, for text that can change later, or a fixed
        // value. Both cases are applied to the same property below.
        var value = new TExtension(key).ProvideValue(new LocalizationTarget(target, property));
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// A minimal service provider that gives markup extensions, called here outside XAML, the
    /// object and property they target.
    /// </summary>
    private sealed class LocalizationTarget : IServiceProvider, IProvideValueTarget
    {
        public LocalizationTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        /// <summary>
        /// Returns itself for any requested type it implements, such as IProvideValueTarget or
        /// IServiceProvider, and null for anything else, so an extension asking for another service
        /// receives null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }

    /// <summary>One saved answer in the history: local time, question, answer, attempt.</summary>
    private static Control CreateTimelineEntryView(AnswerTimelineEntry entry) => new TextBlock
    {
        Text = $"{entry.LoggedUtc.ToLocalTime():HH:mm:ss}   #{entry.Number}   {entry.Answer}" + (entry.Attempt > 1 ? $"   ({entry.Attempt})" : ""),
        Margin = new Thickness(0, 2),
        TextWrapping = TextWrapping.Wrap,
    };
}
