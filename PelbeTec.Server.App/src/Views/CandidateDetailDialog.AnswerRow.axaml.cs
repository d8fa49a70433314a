/*
 * Builds, in code, the visual for one answer row of the candidate detail dialog: a bottom-bordered
 * Border holding a four-column grid with layout, question number, question label and a chip strip.
 * Every text and visibility comes from bindings against the row's inherited data context, so one
 * factory serves each item. Localized strings come from the FmtExtension and TExtension markup
 * extensions, evaluated outside XAML through the two helpers at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PelbeTec.Hosting.Localization;

namespace PelbeTec.Server.App.Views
{
    public partial class CandidateDetailDialog : Window
    {
        private static Control BuildAnswerRow()
        {
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 7, 12, 7)
            };
            // Bound through a resource observable rather than a one-time lookup, so the divider
            // brush follows resource or theme changes once the row is attached to the tree.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("Border"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("74,64,*,Auto"),
                ColumnSpacing = 8
            };
            row.Child = grid;

            var layout = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(layout, 0);
            layout.Bind(TextBlock.TextProperty, new Binding("Layout"));
            layout.Classes.Add("muted");
            grid.Children.Add(layout);

            var questionNumber = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(questionNumber, 1);
            questionNumber.Bind(TextBlock.TextProperty, new Binding("Question.Index")
            {
                Converter = FormatConverter("srv.question_2")
            });
            grid.Children.Add(questionNumber);

            var questionLabel = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(questionLabel, 2);
            questionLabel.Bind(TextBlock.TextProperty, new Binding("Question.Label"));
            grid.Children.Add(questionLabel);

            var chips = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(chips, 3);
            grid.Children.Add(chips);

            var attemptChip = new Border { Background = new ImmutableSolidColorBrush(0xFFFDECECu) };
            attemptChip.Classes.Add("chip");
            // The leading "!" negates the bound value, so this chip shows only when the answer is
            // not correct.
            attemptChip.Bind(Visual.IsVisibleProperty, new Binding("!Answer.IsCorrect"));
            var attemptText = new TextBlock();
            attemptChip.Child = attemptText;
            attemptText.Bind(TextBlock.TextProperty, new Binding("Answer.SelectedIndex")
            {
                Converter = FormatConverter("srv.attempt")
            });
            attemptText.Bind(TextBlock.ForegroundProperty, attemptText.GetResourceObservable("DangerBrush"));
            chips.Children.Add(attemptChip);

            var changeChip = new Border { Background = new ImmutableSolidColorBrush(0xFFFFF4E5u) };
            changeChip.Classes.Add("chip");
            changeChip.Bind(Visual.IsVisibleProperty, new Binding("Answer.IsChanged"));
            var changeText = new TextBlock();
            changeChip.Child = changeText;
            // Goes through the helper so the text works whether the key resolves to a binding or
            // to a fixed string.
            SetLocalizedText(changeText, "srv.change");
            changeText.Bind(TextBlock.ForegroundProperty, changeText.GetResourceObservable("WarnBrush"));
            chips.Children.Add(changeChip);

            var selectedLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            selectedLabel.Bind(TextBlock.TextProperty, new Binding("Answer.SelectedLabel"));
            selectedLabel.Classes.Add("muted");
            chips.Children.Add(selectedLabel);

            return row;
        }

        private static IValueConverter FormatConverter(string key)
        {
            // ProvideValue is called with no service provider; the cast throws if the extension
            // yields anything other than a converter.
            return (IValueConverter)new FmtExtension(key).ProvideValue(null!);
        }

        private static void SetLocalizedText(TextBlock target, string key)
        {
            var value = new TExtension(key).ProvideValue(null!);
            // A binding keeps the text in sync with the localization source; any other non-string
            // value leaves Text null.
            if (value is BindingBase binding)
                target.Bind(TextBlock.TextProperty, binding);
            else
                target.Text = value as string;
        }
    }
}
