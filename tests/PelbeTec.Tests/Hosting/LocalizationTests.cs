/*
 * Checks the XAML markup extensions for localized text inside the headless Avalonia app. The text
 * extension yields a binding that updates when the process language changes. The format extension
 * yields a converter that fills a localized pattern with the bound value. Loc.SetLanguage is
 * process-wide, so the class runs alone in its own non-parallel collection and sets English back
 * in finally.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Headless.XUnit;
using PelbeTec.Hosting.Localization;
using PelbeTec.Shared;
using Xunit;

namespace PelbeTec.Tests.Hosting;

/// <summary>Switches the process-wide language, so it runs while no other test does.</summary>
[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
[Collection(nameof(LocalizationTests))]
public class LocalizationTests
{
    [AvaloniaFact]
    public void T_binds_the_current_text_and_follows_a_language_switch()
    {
        // Called from code with no services, as ExamView.Layout and CandidateDetailDialog.AnswerRow do.
        var binding = Assert.IsAssignableFrom<BindingBase>(new TExtension("common.female").ProvideValue(null!));
        // The binding is applied to a real control so the test sees the text a view would show.
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, binding);
        Assert.Equal("Female", text.Text);
        try
        {
            Loc.SetLanguage("vi");
            // The expected text comes from Loc.T rather than a literal, so the check does not
            // depend on the translation's wording.
            Assert.Equal(Loc.T("common.female"), text.Text);
            Loc.SetLanguage("en");
            Assert.Equal("Female", text.Text);
        }
        finally { Loc.SetLanguage("en"); }
    }

    [AvaloniaFact]
    public void Fmt_gives_a_converter_that_formats_the_bound_value()
    {
        var converter = Assert.IsAssignableFrom<IValueConverter>(new FmtExtension("common.answered").ProvideValue(null!));
        // The anonymous object's Count is what the binding path reads, and the converter formats
        // it.
        var text = new TextBlock { DataContext = new { Count = 7 } };
        text.Bind(TextBlock.TextProperty, new Binding("Count") { Converter = converter });
        Assert.Equal(Loc.F("common.answered", 7), text.Text);
    }
}
