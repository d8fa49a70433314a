/*
 * Builds a subject's printable login cards. Compile turns the current options into
 * EntryCardOptions, gathers the card data, sets a summary of the subject title and card count, and
 * returns the compiled report; it must be called again after options change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.App.Reports;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Options and preview of a subject's login cards.</summary>
public sealed partial class EntryCardViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly int _subjectId;

    /// <summary>Index into the 1–4 cards-per-row choices.</summary>
    [ObservableProperty] private int _cardsPerRowIndex = 2;
    [ObservableProperty] private bool _onlyWithPassword = true;
    [ObservableProperty] private bool _landscape;
    [ObservableProperty] private string _summary = "";

    public EntryCardViewModel(AppState state, int subjectId) { _state = state; _subjectId = subjectId; }

    public string Compile()
    {
        // CardsPerRow is the index plus one, so the default index 2 gives 3 cards per row.
        var opt = new EntryCardOptions { SubjectId = _subjectId, CardsPerRow = CardsPerRowIndex + 1, OnlyWithPassword = OnlyWithPassword, Landscape = Landscape };
        var data = EntryCardReport.BuildData(_state, _subjectId, opt);
        // Example: 40 cards for a subject titled "Math" show "Math: 40".
        Summary = $"{data.SubjectTitle}: {data.Cards.Count}";
        return EntryCardReport.Compile(opt, data);
    }
}
