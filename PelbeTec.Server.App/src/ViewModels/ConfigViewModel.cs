using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.App.Reports;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Settings page (admins): organisation, language and telemetry, and the defaults a new subject gets.</summary>
public sealed partial class ConfigViewModel : ViewModelBase
{
    public OrgConfigViewModel Org { get; } = new();
    public SubjectDefaults Defaults { get; } = AppPrefsStore.Load().SubjectDefaults;
    [ObservableProperty] private string _status = "";

    /// <summary>Duration of a new subject, in minutes.</summary>
    public decimal DurationMinutes { get => Defaults.DurationSec / 60m; set => Defaults.DurationSec = (int)(value * 60); }

    [RelayCommand]
    private void SaveDefaults()
    {
        try
        {
            var prefs = AppPrefsStore.Load();
            prefs.SubjectDefaults = Defaults;
            AppPrefsStore.Save(prefs);
            Status = Loc.T("srv.saved");
        }
        catch (Exception ex) { Status = ex.Message; }
    }
}
