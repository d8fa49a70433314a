using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.Core.Library;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// One question group of the test (name and question count) with its seconds.
public sealed partial class PartTimeRowVm : ObservableObject
{
    public string Name { get; init; } = "";
    public int Count { get; init; }
    public string Label => Loc.F("srv.questions_3", Name, Count);

    /// Seconds as text.
    [ObservableProperty] private string _secondsText = "";
}
