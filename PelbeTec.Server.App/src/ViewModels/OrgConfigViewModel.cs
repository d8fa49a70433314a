/*
 * Loads the organisation details from ReportStore and the app preferences when it is built, lets
 * the dialog edit them, and writes both back on Save. Save stores the trimmed text fields as an
 * OrgConfig, then rereads the preferences, changes the language only when a different one was
 * picked, and stores the telemetry choice. Saved becomes true only after every step of a save
 * succeeds; an exception stops the save where it happened and shows its message in StatusText
 * instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.App.Reports;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Organisation names and logo for every printout, plus the app's language and telemetry opt-in.</summary>
public sealed partial class OrgConfigViewModel : ObservableObject
{
    [ObservableProperty] private string _governingBody = "";
    [ObservableProperty] private string _unitName = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _footerNote = "";
    /// <summary>
    /// HasLogo is computed from this string, so the attribute raises it too whenever a logo is set
    /// or removed.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasLogo))] private string _logoDataUri = "";
    [ObservableProperty] private LanguageInfo? _selectedLanguage;
    [ObservableProperty] private bool _telemetryEnabled;
    [ObservableProperty] private string _statusText = "";

    /// <summary>The dialog's single name field: the unit's own name.</summary>
    public string OrganizationName { get => UnitName; set => UnitName = value; }
    /// <summary>
    /// An empty data URI means there is no logo.
    /// </summary>
    public bool HasLogo => LogoDataUri.Length > 0;
    public IReadOnlyList<LanguageInfo> Languages => Loc.Supported;
    public bool Saved { get; private set; }

    public OrgConfigViewModel()
    {
        var org = ReportStore.LoadOrg();
        GoverningBody = org.ParentUnit; UnitName = org.Name; Address = org.Address;
        FooterNote = org.Footer; LogoDataUri = org.LogoDataUri;
        var prefs = AppPrefsStore.Load();
        // The pick starts from the running language, not from the stored preference; if no
        // supported language has that code, SelectedLanguage stays null.
        SelectedLanguage = Languages.FirstOrDefault(l => l.Code == Loc.Language);
        TelemetryEnabled = prefs.TelemetryEnabled;
    }

    public void Save()
    {
        try
        {
            ReportStore.SaveOrg(new OrgConfig
            {
                ParentUnit = GoverningBody.Trim(), Name = UnitName.Trim(), Address = Address.Trim(),
                Footer = FooterNote.Trim(), LogoDataUri = LogoDataUri,
            });
            // The preferences are read again, so the object saved is the stored copy with only
            // language and telemetry changed.
            var prefs = AppPrefsStore.Load();
            // A null pick or the language already running leaves both the stored and the running
            // language as they are.
            if (SelectedLanguage is { } lang && lang.Code != Loc.Language)
            {
                prefs.Language = lang.Code;
                Loc.SetLanguage(lang.Code);
            }
            prefs.TelemetryEnabled = TelemetryEnabled;
            AppPrefsStore.Save(prefs);
            // The running tracker is switched as well as the stored flag, so the choice applies to
            // this session.
            Telemetry.Track.Enabled = TelemetryEnabled;
            Saved = true;
            StatusText = Loc.T("srv.saved");
        }
        catch (Exception ex) { StatusText = ex.Message; }
    }
}
