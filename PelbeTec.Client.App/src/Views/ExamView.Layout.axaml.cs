/*
 * Builds the exam screen in code as a four-row grid: a header with title, input-method picker,
 * tools and countdown; a stack of status banners; a body with the question web host beside a
 * question navigator; and a footer with navigation and submit controls. Nearly every visible value
 * comes from bindings to property and command names on the inherited DataContext, so renaming a
 * view-model member breaks only at runtime and not at compile time. Text goes through SetLocalized
 * and brushes through FindStaticResource. InitializeComponent must run before QuestionWeb is used,
 * because BuildBody creates it and registers it in the name scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using PelbeTec.Client.App.ViewModels;
using PelbeTec.Client.Core;
using PelbeTec.Hosting;
using PelbeTec.Hosting.Localization;
using PelbeTec.Paper;
using System;

namespace PelbeTec.Client.App.Views;

public partial class ExamView : UserControl
{
    /// <summary>
    /// Passed to every TExtension.ProvideValue call in SetLocalized; its GetService returns null
    /// for every service type, so any service the extension asks for comes back null.
    /// </summary>
    private static readonly IServiceProvider NoServices = new EmptyServiceProvider();

    /// <summary>
    /// Assigned only inside BuildBody; because of the null-forgiving initializer it holds null
    /// until InitializeComponent has run.
    /// </summary>
    private WebHost QuestionWeb = null!;

    /// <summary>
    /// Builds the whole control tree in code. Each Build method puts its result in a row of the
    /// root grid through Grid.SetRow, so the order of the Add calls does not decide the row: header
    /// 0, banners 1, body 2 (the only star row, taking the remaining height) and footer 3.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            RowSpacing = 10,
        };
        Content = root;

        root.Children.Add(BuildHeader());
        root.Children.Add(BuildBanners());
        root.Children.Add(BuildBody(nameScope));
        root.Children.Add(BuildFooter());

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Header card for row 0. It uses a "*,Auto,Auto" grid in which the title column takes whatever
    /// width the tools panel and the timer panel leave.
    /// </summary>
    private Control BuildHeader()
    {
        var titleBlock = new TextBlock();
        titleBlock.Classes.Add("h2");
        // Binds to ExamTitle on the inherited DataContext. The subtitle below binds to
        // ExamSubtitle in the same way and uses the "muted" style.
        titleBlock.Bind(TextBlock.TextProperty, new Binding("ExamTitle"));

        var subtitleBlock = new TextBlock();
        subtitleBlock.Classes.Add("muted");
        subtitleBlock.Bind(TextBlock.TextProperty, new Binding("ExamSubtitle"));

        var titlePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titlePanel, 0);
        titlePanel.Children.Add(titleBlock);
        titlePanel.Children.Add(subtitleBlock);

        var inputMethodLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetLocalized(inputMethodLabel, TextBlock.TextProperty, "cli.input_method");
        inputMethodLabel.Classes.Add("muted");

        // The order of the items fixes what InputMethodIndex means in both directions of the
        // two-way binding: 0 is the localized typing-off entry, 1 is TELEX and 2 is VNI.
        // Reordering the Add calls changes which method the view model receives.
        var inputMethodBox = new ComboBox { Width = 104, VerticalAlignment = VerticalAlignment.Center };
        inputMethodBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("InputMethodIndex") { Mode = BindingMode.TwoWay });
        SetLocalized(inputMethodBox, ToolTip.TipProperty, "cli.vietnamese_input_method_for_essay_fill");
        var typingOffItem = new ComboBoxItem();
        SetLocalized(typingOffItem, ContentControl.ContentProperty, "cli.typing_off");
        inputMethodBox.Items.Add(typingOffItem);
        inputMethodBox.Items.Add(new ComboBoxItem { Content = "TELEX" });
        inputMethodBox.Items.Add(new ComboBoxItem { Content = "VNI" });

        var inputMethodPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The label and the picker hide together when IsInputMethodVisible is false, and a hidden
        // child takes no space in the horizontal stack.
        inputMethodPanel.Bind(Visual.IsVisibleProperty, new Binding("IsInputMethodVisible"));
        inputMethodPanel.Children.Add(inputMethodLabel);
        inputMethodPanel.Children.Add(inputMethodBox);

        var calculatorButton = new Button();
        calculatorButton.Classes.Add("ghost");
        SetLocalized(calculatorButton, ContentControl.ContentProperty, "cli.calculator");
        // Calculator and scratchpad use plain Click handlers (OnOpenCalculator, OnOpenScratch)
        // rather than command bindings, so no view-model CanExecute affects them.
        calculatorButton.Click += OnOpenCalculator;
        SetLocalized(calculatorButton, ToolTip.TipProperty, "cli.scientific_calculator");

        var scratchButton = new Button();
        scratchButton.Classes.Add("ghost");
        SetLocalized(scratchButton, ContentControl.ContentProperty, "cli.scratchpad");
        scratchButton.Click += OnOpenScratch;
        SetLocalized(scratchButton, ToolTip.TipProperty, "cli.turn_on_the_pen_highlighter_directly");

        var toolsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };
        // The right margin of 16 set above separates the tools in column 1 from the timer column.
        Grid.SetColumn(toolsPanel, 1);
        toolsPanel.Children.Add(inputMethodPanel);
        toolsPanel.Children.Add(calculatorButton);
        toolsPanel.Children.Add(scratchButton);

        var timeLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        timeLabel.Classes.Add("muted");
        SetLocalized(timeLabel, TextBlock.TextProperty, "cli.time_remaining");

        var timerText = new TextBlock();
        timerText.Bind(TextBlock.TextProperty, new Binding("TimeRemainingText"));

        var timerBorder = new Border { Child = timerText };
        timerBorder.Classes.Add("timer");
        // Adds the "warn" style class while IsTimeLow is true and removes it when it is false, so
        // the low-time look comes from the style sheet and not from this code.
        timerBorder.BindClass("warn", new Binding("IsTimeLow"), null);

        var timerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        timerRow.Children.Add(timeLabel);
        timerRow.Children.Add(timerBorder);

        // FindStaticResource reads the brush once, here. Unlike the GetResourceObservable bindings
        // in BuildBody, it does not follow later changes to the resource. A result that is not a
        // brush becomes null through the as cast.
        var flaggedText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = FindStaticResource("FlagBrush") as IBrush,
        };
        flaggedText.Bind(TextBlock.TextProperty, new Binding("FlaggedSummary"));

        var flaggedPill = new Border
        {
            Background = FindStaticResource("WarnSoft") as IBrush,
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = flaggedText,
        };
        flaggedPill.Classes.Add("pill");
        // The pill shows FlaggedSummary only while HasFlaggedQuestions is true.
        flaggedPill.Bind(Visual.IsVisibleProperty, new Binding("HasFlaggedQuestions"));

        var timerPanel = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(timerPanel, 2);
        timerPanel.Children.Add(timerRow);
        timerPanel.Children.Add(flaggedPill);

        // The children carry their columns from the Grid.SetColumn calls above: title 0, tools 1,
        // timer 2.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        headerGrid.Children.Add(titlePanel);
        headerGrid.Children.Add(toolsPanel);
        headerGrid.Children.Add(timerPanel);

        var headerCard = new Border { Padding = new Thickness(16, 12), Child = headerGrid };
        headerCard.Classes.Add("card");
        Grid.SetRow(headerCard, 0);
        return headerCard;
    }

    /// <summary>
    /// Row 1 is a vertical stack of five banners. Each comes from CreateBanner with its own
    /// visibility binding, so any combination can show at once and hidden banners take no height.
    /// On screen they run from connection lost, through reconnecting, proctor message and notice,
    /// to the info banner.
    /// </summary>
    private Control BuildBanners()
    {
        var bannerPanel = new StackPanel { Spacing = 10 };
        Grid.SetRow(bannerPanel, 1);

        var warningIcon = new TextBlock
        {
            Text = "⚠",
            FontSize = 18,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = FindStaticResource("DangerBrush") as IBrush,
        };
        Grid.SetColumn(warningIcon, 0);

        var connectionLostText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = FindStaticResource("DangerBrush") as IBrush,
        };
        Grid.SetColumn(connectionLostText, 1);
        SetLocalized(connectionLostText, TextBlock.TextProperty, "cli.connection_to_the_server_lost_retrying");

        // The icon column sizes to the glyph, and the message wraps within the remaining width.
        var connectionLostGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        connectionLostGrid.Children.Add(warningIcon);
        connectionLostGrid.Children.Add(connectionLostText);
        bannerPanel.Children.Add(CreateBanner("DangerSoft", "DangerBrush", new Thickness(12, 9),
            new Binding("IsConnectionLost"), connectionLostGrid));

        // A fixed ARGB brush is used here instead of a theme resource, so this text colour does
        // not change with the theme.
        var reconnectingText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF795548),
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetLocalized(reconnectingText, TextBlock.TextProperty, "cli.reconnecting_to_the_server");

        var reconnectingPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        reconnectingPanel.Children.Add(new TextBlock { Text = "🔄", VerticalAlignment = VerticalAlignment.Center });
        reconnectingPanel.Children.Add(reconnectingText);
        bannerPanel.Children.Add(CreateBanner("WarnSoft", "WarnBrush", new Thickness(12, 8),
            new Binding("IsReconnecting"), reconnectingPanel));

        var proctorMessageText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new ImmutableSolidColorBrush(0xFF795548),
            VerticalAlignment = VerticalAlignment.Center,
        };
        proctorMessageText.Bind(TextBlock.TextProperty, new Binding("ProctorMessage"));

        var proctorMessagePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        proctorMessagePanel.Children.Add(new TextBlock { Text = "📢", VerticalAlignment = VerticalAlignment.Center });
        proctorMessagePanel.Children.Add(proctorMessageText);
        // The visibility binding converts ProctorMessage itself. The banner shows only when the
        // message is neither null nor empty, so clearing the property hides it without a separate
        // flag.
        bannerPanel.Children.Add(CreateBanner("WarnSoft", "WarnBrush", new Thickness(12, 8),
            new Binding("ProctorMessage") { Converter = StringConverters.IsNotNullOrEmpty }, proctorMessagePanel));

        var noticeIcon = new TextBlock
        {
            Text = "✏\uFE0F",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(noticeIcon, 0);

        var noticeText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = FindStaticResource("AccentDark") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(noticeText, 1);
        noticeText.Bind(TextBlock.TextProperty, new Binding("NoticeText"));

        // The ✕ button runs DismissNoticeCommand. The banner hides once NoticeText becomes null or
        // empty, through the converter on its visibility binding.
        var dismissButton = new Button { Content = "✕", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(dismissButton, 2);
        dismissButton.Bind(Button.CommandProperty, new Binding("DismissNoticeCommand"));
        SetLocalized(dismissButton, ToolTip.TipProperty, "cli.dismiss_notification");

        var noticeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        noticeGrid.Children.Add(noticeIcon);
        noticeGrid.Children.Add(noticeText);
        noticeGrid.Children.Add(dismissButton);
        bannerPanel.Children.Add(CreateBanner("AccentSoft", "Accent", new Thickness(12, 8),
            new Binding("NoticeText") { Converter = StringConverters.IsNotNullOrEmpty }, noticeGrid));

        var infoText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new ImmutableSolidColorBrush(0xFF1B5E20),
            VerticalAlignment = VerticalAlignment.Center,
        };
        infoText.Bind(TextBlock.TextProperty, new Binding("InfoBannerText"));

        var infoPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        infoPanel.Children.Add(new TextBlock { Text = "📂", VerticalAlignment = VerticalAlignment.Center });
        infoPanel.Children.Add(infoText);
        // This banner has its own boolean, ShowInfoBanner, unlike the two text-driven banners
        // above. InfoBannerText can therefore be set while the banner stays hidden.
        bannerPanel.Children.Add(CreateBanner("OkSoft", "OkBrush", new Thickness(12, 8),
            new Binding("ShowInfoBanner"), infoPanel));

        return bannerPanel;
    }

    /// <summary>
    /// Row 2 is a "*,250" grid: the reader card takes the remaining width and the navigator is
    /// fixed at 250. The method also creates QuestionWeb and registers it under that name in the
    /// scope that InitializeComponent attaches later, so name lookups on this view can reach it.
    /// </summary>
    private Control BuildBody(NameScope nameScope)
    {
        QuestionWeb = new WebHost { Name = "QuestionWeb" };
        nameScope.Register("QuestionWeb", QuestionWeb);
        // The web host hides when IsQuestionVisible is false. The submitting overlay below has its
        // own IsSubmitting binding, so the two visibilities are set independently.
        QuestionWeb.Bind(Visual.IsVisibleProperty, new Binding("IsQuestionVisible"));

        var hourglass = new TextBlock
        {
            Text = "⏳",
            FontSize = 46,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var submittingTitle = new TextBlock();
        submittingTitle.Classes.Add("h2");
        SetLocalized(submittingTitle, TextBlock.TextProperty, "cli.submitting");
        submittingTitle.HorizontalAlignment = HorizontalAlignment.Center;

        var submitStatusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
        submitStatusText.Bind(TextBlock.TextProperty, new Binding("SubmitStatusText"));
        // GetResourceObservable keeps the foreground following the TextMuted resource, so the
        // colour updates if that resource changes later, unlike brushes fetched with
        // FindStaticResource.
        submitStatusText.Bind(TextBlock.ForegroundProperty, submitStatusText.GetResourceObservable("TextMuted"));

        // This is a separate button instance from the one in the footer. Both come from
        // CreateExportButton and share its Click handler and its visibility binding.
        var overlayExportButton = CreateExportButton();
        overlayExportButton.HorizontalAlignment = HorizontalAlignment.Center;

        var submittingPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 16,
            MaxWidth = 480,
            Margin = new Thickness(28),
        };
        submittingPanel.Children.Add(hourglass);
        submittingPanel.Children.Add(submittingTitle);
        submittingPanel.Children.Add(submitStatusText);
        submittingPanel.Children.Add(overlayExportButton);

        var submittingOverlay = new Border { Child = submittingPanel };
        submittingOverlay.Bind(Visual.IsVisibleProperty, new Binding("IsSubmitting"));
        submittingOverlay.Bind(Border.BackgroundProperty, submittingOverlay.GetResourceObservable("Surface"));

        // A Panel places its children in the same space in the order they are added. The overlay,
        // added after QuestionWeb, therefore covers it whenever IsSubmitting is true.
        var readerPanel = new Panel();
        readerPanel.Children.Add(QuestionWeb);
        readerPanel.Children.Add(submittingOverlay);

        // Zero padding lets the content reach the card edge, and ClipToBounds keeps the web host
        // and overlay from drawing outside the card.
        var readerCard = new Border { Padding = new Thickness(0), ClipToBounds = true, Child = readerPanel };
        Grid.SetColumn(readerCard, 0);
        readerCard.Classes.Add("card");
        readerCard.Classes.Add("reader");
        // The "hc" style class follows IsHighContrast, so the high-contrast look of the reader
        // comes from styles.
        readerCard.BindClass("hc", new Binding("IsHighContrast"), null);

        var listTitle = new TextBlock();
        listTitle.Classes.Add("h2");
        SetLocalized(listTitle, TextBlock.TextProperty, "cli.question_list");

        var progressText = new TextBlock();
        progressText.Classes.Add("muted");
        progressText.Bind(TextBlock.TextProperty, new Binding("ProgressText"));

        var listHeader = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(listHeader, Dock.Top);
        listHeader.Children.Add(listTitle);
        listHeader.Children.Add(progressText);

        // The legend entries mirror the nav-cell states. The last entry passes no border key, so
        // its swatch gets no border and its thickness of 0 is never applied.
        var legendPanel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(legendPanel, Dock.Bottom);
        legendPanel.Children.Add(CreateLegendItem("Surface", "Border", 1, "cli.unanswered"));
        legendPanel.Children.Add(CreateLegendItem("OkSoft", "OkBrush", 1, "common.answered_2"));
        legendPanel.Children.Add(CreateLegendItem("WarnSoft", "FlagBrush", 2, "cli.flagged"));
        legendPanel.Children.Add(CreateLegendItem("Accent", null, 0, "cli.current_question"));

        // Only one of the two lists is visible at a time. The flat question list shows when
        // HasSections is false ("!" negates the bound value), and the section list shows when it
        // is true. Both sit in one Panel, so switching between them only toggles visibility.
        var questionList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(CreateQuestionItemsPanel),
            ItemTemplate = new FuncDataTemplate<QuestionViewModel>((_, _) => CreateQuestionItem()),
        };
        questionList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Questions"));
        questionList.Bind(Visual.IsVisibleProperty, new Binding("!HasSections"));

        var sectionList = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(CreateSectionItemsPanel),
            ItemTemplate = new FuncDataTemplate<NavSectionViewModel>((_, _) => CreateSectionItem()),
        };
        sectionList.Bind(ItemsControl.ItemsSourceProperty, new Binding("NavSections"));
        sectionList.Bind(Visual.IsVisibleProperty, new Binding("HasSections"));

        var listPanel = new Panel();
        listPanel.Children.Add(questionList);
        listPanel.Children.Add(sectionList);

        // Horizontal scrolling is disabled, so the WrapPanel of cells gets a bounded width and
        // wraps into rows instead of growing sideways.
        var listScroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = listPanel,
        };

        // A DockPanel fills the space left over with its last child. The scroller must therefore
        // stay the last one added, after the top-docked header and the bottom-docked legend.
        var navigatorDock = new DockPanel();
        navigatorDock.Children.Add(listHeader);
        navigatorDock.Children.Add(legendPanel);
        navigatorDock.Children.Add(listScroller);

        var navigatorCard = new Border { Padding = new Thickness(14), Child = navigatorDock };
        Grid.SetColumn(navigatorCard, 1);
        navigatorCard.Classes.Add("card");

        var bodyGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,250"),
            ColumnSpacing = 10,
        };
        Grid.SetRow(bodyGrid, 2);
        bodyGrid.Children.Add(readerCard);
        bodyGrid.Children.Add(navigatorCard);
        return bodyGrid;
    }

    /// <summary>
    /// Row 3 holds a submit-failure banner stacked above the navigation bar.
    /// </summary>
    private Control BuildFooter()
    {
        var failedText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = FindStaticResource("DangerBrush") as IBrush,
        };
        Grid.SetColumn(failedText, 0);
        // Shares SubmitStatusText with the overlay's status line, but here it is drawn in the
        // danger brush and shown only while IsSubmitFailed makes the banner visible.
        failedText.Bind(TextBlock.TextProperty, new Binding("SubmitStatusText"));

        var failedExportButton = CreateExportButton();
        Grid.SetColumn(failedExportButton, 1);
        failedExportButton.VerticalAlignment = VerticalAlignment.Center;

        var failedGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
        };
        failedGrid.Children.Add(failedText);
        failedGrid.Children.Add(failedExportButton);

        // The column numbers passed in must match navigationGrid's "Auto,Auto,*,Auto,Auto,Auto":
        // previous 0, next 1, position text 2 (the star column that pushes the rest to the right),
        // flag 3, exit 4, submit 5.
        var previousButton = CreateCommandButton("ghost", "cli.previous", "PreviousCommand", 0);
        var nextButton = CreateCommandButton("ghost", "cli.next", "NextCommand", 1);

        var positionText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Grid.SetColumn(positionText, 2);
        positionText.Classes.Add("muted");
        positionText.Bind(TextBlock.TextProperty, new Binding("QuestionPositionText"));

        var flagButton = CreateCommandButton("ghost", "cli.flag_for_review", "ToggleFlagCommand", 3);
        // The flag button shows only while CanFlag is true, and the exit button below only while
        // CanRequestExit is true.
        flagButton.Bind(Visual.IsVisibleProperty, new Binding("CanFlag"));

        var exitButton = CreateCommandButton("subtle", "cli.request_exit", "RequestExitCommand", 4);
        exitButton.Bind(Visual.IsVisibleProperty, new Binding("CanRequestExit"));
        SetLocalized(exitButton, ToolTip.TipProperty, "cli.ask_the_proctor_for_permission_to");

        var submitButton = CreateCommandButton("primary", "cli.submit", "SubmitCommand", 5);

        var navigationGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = 8,
        };
        // The whole bar is disabled while IsSubmitting is true, because disabling the grid
        // disables every button inside it as well.
        navigationGrid.Bind(InputElement.IsEnabledProperty, new Binding("!IsSubmitting"));
        navigationGrid.Children.Add(previousButton);
        navigationGrid.Children.Add(nextButton);
        navigationGrid.Children.Add(positionText);
        navigationGrid.Children.Add(flagButton);
        navigationGrid.Children.Add(exitButton);
        navigationGrid.Children.Add(submitButton);

        var footerPanel = new StackPanel { Spacing = 8 };
        Grid.SetRow(footerPanel, 3);
        footerPanel.Children.Add(CreateBanner("DangerSoft", "DangerBrush", new Thickness(12, 8),
            new Binding("IsSubmitFailed"), failedGrid));
        footerPanel.Children.Add(navigationGrid);
        return footerPanel;
    }

    /// <summary>
    /// Every banner is a "card" Border whose background and border brushes are looked up once by
    /// key, and whose IsVisible follows the given binding. Callers pass either a boolean binding or
    /// a string binding with IsNotNullOrEmpty.
    /// </summary>
    private Border CreateBanner(string backgroundKey, string borderKey, Thickness padding, BindingBase visibility, Control child)
    {
        var banner = new Border
        {
            Padding = padding,
            Background = FindStaticResource(backgroundKey) as IBrush,
            BorderBrush = FindStaticResource(borderKey) as IBrush,
            Child = child,
        };
        banner.Classes.Add("card");
        banner.Bind(Visual.IsVisibleProperty, visibility);
        return banner;
    }

    /// <summary>
    /// Each call makes a new button, because one control can have only one parent and both the
    /// overlay and the footer need an export button.
    /// </summary>
    private Button CreateExportButton()
    {
        var button = new Button();
        button.Classes.Add("primary");
        SetLocalized(button, ContentControl.ContentProperty, "cli.export_submission_file");
        button.Click += OnExportSubmission;
        button.Bind(Visual.IsVisibleProperty, new Binding("CanExportSubmission"));
        return button;
    }

    /// <summary>
    /// Static because it uses no instance state. The Command binding resolves commandPath against
    /// the button's inherited DataContext, and column places the button in navigationGrid.
    /// </summary>
    private static Button CreateCommandButton(string styleClass, string textKey, string commandPath, int column)
    {
        var button = new Button();
        Grid.SetColumn(button, column);
        button.Classes.Add(styleClass);
        SetLocalized(button, ContentControl.ContentProperty, textKey);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// borderThickness is applied only when borderKey is not null.
    /// </summary>
    private static Control CreateLegendItem(string backgroundKey, string? borderKey, double borderThickness, string textKey)
    {
        var swatch = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(4),
            Background = FindStaticResource(backgroundKey) as IBrush,
        };
        if (borderKey != null)
        {
            swatch.BorderBrush = FindStaticResource(borderKey) as IBrush;
            swatch.BorderThickness = new Thickness(borderThickness);
        }

        var label = new TextBlock();
        label.Classes.Add("muted");
        SetLocalized(label, TextBlock.TextProperty, textKey);

        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        item.Children.Add(swatch);
        item.Children.Add(label);
        return item;
    }

    /// <summary>
    /// A WrapPanel lays cells left to right and starts a new row when the navigator width runs out.
    /// </summary>
    private static Panel CreateQuestionItemsPanel() => new WrapPanel();

    /// <summary>
    /// Sections stack vertically 12 apart, and each holds its own WrapPanel of cells.
    /// </summary>
    private static Panel CreateSectionItemsPanel() => new StackPanel { Spacing = 12 };

    /// <summary>
    /// One navigator cell for a question: its label, the answered/flagged/current classes, disabled
    /// while locked; a click passes the question to NavigateToQuestionCommand of the view's DataContext.
    /// </summary>
    private static Control CreateQuestionItem()
    {
        var cell = new Button { FontSize = 13 };
        cell.Classes.Add("nav-cell");
        cell.BindClass("answered", new Binding("IsAnswered"), null);
        cell.BindClass("flagged", new Binding("IsFlagged"), null);
        cell.BindClass("current", new Binding("IsCurrent"), null);
        // "!IsLocked" turns the cell's enabled state into the inverse of IsLocked.
        cell.Bind(InputElement.IsEnabledProperty, new Binding("!IsLocked"));
        cell.Bind(ContentControl.ContentProperty, new Binding("DisplayLabel"));
        // The cell's own DataContext is its question, so the command is read from the DataContext
        // of the nearest UserControl ancestor instead. No UserControl is built between the cells
        // and this view, so that ancestor is this view, even for cells inside a section card.
        cell.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToQuestionCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // An empty Binding resolves to the DataContext itself, so the command parameter is this
        // cell's question view model.
        cell.Bind(Button.CommandParameterProperty, new Binding());
        return cell;
    }

    /// <summary>One section of the navigator: title, its timer when timed, its cells and its progress.</summary>
    private static Control CreateSectionItem()
    {
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        var timer = new TextBlock { Foreground = FindStaticResource("AccentDark") as IBrush };
        timer.Bind(TextBlock.TextProperty, new Binding("TimerText"));
        timer.Bind(Visual.IsVisibleProperty, new Binding("Timed"));

        // Reuses the same items panel and cell template as the flat list, bound to the section's
        // Cells.
        var cells = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(CreateQuestionItemsPanel),
            ItemTemplate = new FuncDataTemplate<QuestionViewModel>((_, _) => CreateQuestionItem()),
        };
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));

        var progress = new TextBlock();
        progress.Classes.Add("muted");
        progress.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        status.Classes.Add("muted");
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        // The status line shows only when StatusText is non-empty, and otherwise takes no space in
        // the stack.
        status.Bind(Visual.IsVisibleProperty, new Binding("StatusText") { Converter = StringConverters.IsNotNullOrEmpty });

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(title);
        stack.Children.Add(timer);
        stack.Children.Add(cells);
        stack.Children.Add(progress);
        stack.Children.Add(status);
        var card = new Border { Padding = new Thickness(10), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = stack };
        // The converter calls FindStaticResource again each time IsActive changes: the border uses
        // the Accent brush for the active section and the Border brush otherwise.
        card.Bind(Border.BorderBrushProperty, new Binding("IsActive") { Converter = new FuncValueConverter<bool, IBrush?>(a => FindStaticResource(a ? "Accent" : "Border") as IBrush) });
        return card;
    }

    /// <summary>
    /// Builds a TExtension for the key and asks it for a value with NoServices. A BindingBase
    /// result is bound, so the property follows whatever that binding produces. Any other result is
    /// written once with SetValue.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TExtension(key).ProvideValue(NoServices);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// Returns null when there is no current Application; otherwise the lookup goes through the
    /// application's resources. Callers cast the result with as, so anything that is not a brush
    /// becomes null.
    /// </summary>
    private static object? FindStaticResource(string key)
    {
        return Application.Current?.FindResource(key);
    }

    /// <summary>
    /// GetService returns null for every service type it is asked for.
    /// </summary>
    private sealed class EmptyServiceProvider : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }
}
