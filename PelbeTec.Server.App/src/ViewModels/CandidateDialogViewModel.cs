/*
 * Backs the add-or-edit candidate dialog for one subject. The constructor builds the pick lists
 * from the server: rooms and slots each start with a "—" entry meaning none, and test versions are
 * gathered from every test of the subject. When an id is given, the fields are filled from the
 * snapshot row and the server record. SaveAsync normalises the inputs and calls update when an id
 * was given, add otherwise.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>
/// A null Id is the "—" entry, saved as no room.
/// </summary>
public sealed record RoomPick(int? Id, string Display);
public sealed record SlotPick(int? Id, string Display);
public sealed record TestPick(int Id, string Display);

/// <summary>Adds a candidate to a subject by hand, or edits one: number, code, name, birth date, gender, room, slot, test version.</summary>
public sealed partial class CandidateDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly int _subjectId;
    private readonly long? _id;

    public string Title { get; }
    [ObservableProperty] private string _candidateNo = "";
    [ObservableProperty] private string _candidateCode = "";
    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _dob = "";
    [ObservableProperty] private int _genderIndex;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasError))] private string _error = "";
    [ObservableProperty] private RoomPick? _selectedRoom;
    [ObservableProperty] private SlotPick? _selectedSlot;
    [ObservableProperty] private TestPick? _selectedTestVersion;

    public IReadOnlyList<string> GenderChoices { get; } = ["—", GenderText.Display("Nam"), GenderText.Display("Nữ")];
    public IReadOnlyList<RoomPick> Rooms { get; }
    public IReadOnlyList<SlotPick> Slots { get; }
    public IReadOnlyList<TestPick> TestVersions { get; }
    public bool ShowSlot => Slots.Count > 1;
    public bool ShowTestVersion => TestVersions.Count > 0;
    public bool HasError => Error.Length > 0;
    public bool Saved { get; private set; }

    public CandidateDialogViewModel(AppState state, int subjectId, long? candidateId)
    {
        _state = state; _subjectId = subjectId; _id = candidateId;
        // The leading null entry allows a candidate with no room. It is also the fallback when the
        // candidate's room is not in the list.
        Rooms = [new RoomPick(null, "—"), .. state.Server.Rooms().Select(r => new RoomPick(r.Id, r.Name))];
        Slots = [new SlotPick(null, "—"), .. state.Server.Slots().Select(s => new SlotPick(s.Id, s.Name))];
        // Versions of all the subject's tests are flattened into one list.
        TestVersions = [.. state.Server.SubjectTests(subjectId)
            .SelectMany(t => state.Server.TestVariants(t.TestId)).Select(v => new TestPick(v.TestId, v.Name))];
        var c = candidateId is long id ? state.Snapshot().Candidates.FirstOrDefault(x => x.Id == id) : null;
        var rec = candidateId is long cid ? state.Server.Candidate(cid) : null;
        Title = c is null ? Loc.T("srv.add_candidate") : Loc.T("srv.edit_candidate");
        if (c != null)
        {
            CandidateNo = c.Sbd; CandidateCode = c.Code; FullName = c.FullName; Dob = c.Birthday;
            // Matched through the display text. An unknown gender gives IndexOf -1, which is
            // clamped to 0, the "—" choice.
            GenderIndex = Math.Max(0, Array.IndexOf(GenderChoices.ToArray(), GenderText.Display(c.Gender)));
        }
        SelectedRoom = Rooms.FirstOrDefault(r => r.Id == c?.RoomId) ?? Rooms[0];
        SelectedSlot = Slots.FirstOrDefault(s => s.Id == c?.SlotId) ?? Slots[0];
        // Matched against the server record's TestId. With no match the first version is picked,
        // or null when there are none, which SaveAsync sends as test id 0.
        SelectedTestVersion = TestVersions.FirstOrDefault(t => t.Id == rec?.TestId) ?? TestVersions.FirstOrDefault();
    }

    public async Task<(bool Ok, string? Error)> SaveAsync()
    {
        // The number falls back to the code: a blank number with code " A12 " gives "A12".
        var sbd = string.IsNullOrWhiteSpace(CandidateNo) ? CandidateCode.Trim() : CandidateNo.Trim();
        // Returns no message so the caller can tell a missing required field apart from a server
        // failure.
        if (sbd.Length == 0 || string.IsNullOrWhiteSpace(FullName)) return (false, null);
        // A blank code uses the candidate number.
        var code = string.IsNullOrWhiteSpace(CandidateCode) ? sbd : CandidateCode.Trim();
        // Index 0 and any index other than 1 or 2 save no gender.
        string? gender = GenderIndex switch { 1 => "Nam", 2 => "Nữ", _ => null };
        var testId = SelectedTestVersion?.Id ?? 0;
        try
        {
            // With an id the candidate is updated; without one a new candidate is added to
            // _subjectId.
            if (_id is long id)
                await _state.Server.UpdateCandidateAsync(id, sbd, FullName.Trim(), code, Dob.Trim(), SelectedRoom?.Id, SelectedSlot?.Id, testId, gender);
            else
                await _state.Server.AddCandidateAsync(_subjectId, testId, sbd, FullName.Trim(), code, Dob.Trim(), SelectedRoom?.Id, SelectedSlot?.Id, gender);
            Saved = true;
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
