/*
 * Lists, generates, renames and deletes the shuffled versions of one test. Each action calls the
 * server through AppState, then rebuilds Variants from the server's current list with Reload. The
 * root test supplies the title, and every other entry becomes a row. Changed goes true after any
 * add, rename or delete that reaches the server, so the caller can tell whether the list changed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Versions of one test: generate shuffled versions, rename and delete them.</summary>
public sealed partial class VariantsDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly int _rootTestId;

    public string Title { get; }
    public ObservableCollection<VariantRowVm> Variants { get; } = new();
    [ObservableProperty] private string _numVariantsText = "4";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _resultMessage = "";
    [ObservableProperty] private bool _variantsSelected;
    /// <summary>True once versions were added, renamed or deleted.</summary>
    public bool Changed { get; private set; }

    public VariantsDialogViewModel(AppState state, int rootTestId)
    {
        _state = state; _rootTestId = rootTestId;
        // The dialog title is the root test's name, or empty when the server lists no root.
        Title = state.Server.TestVariants(rootTestId).FirstOrDefault(v => v.IsRoot)?.Name ?? "";
        Reload();
    }

    private void Reload()
    {
        Variants.Clear();
        // The root test is left out, so the rows hold only generated versions.
        foreach (var v in _state.Server.TestVariants(_rootTestId).Where(v => !v.IsRoot))
            Variants.Add(new VariantRowVm { TestId = v.TestId, Name = v.Name, Count = v.Count });
    }

    /// <summary>
    /// Ticking the select-all box sets every current row to the same state. Rows added later by
    /// Reload start with their own default.
    /// </summary>
    partial void OnVariantsSelectedChanged(bool value)
    {
        foreach (var v in Variants) v.IsSelected = value;
    }

    [RelayCommand]
    private async Task Generate()
    {
        // Text that is not a whole number, or a number below 1, does nothing. For example, "4"
        // asks for four versions, while "0" or "x" is ignored with no message.
        if (!int.TryParse(NumVariantsText, out var n) || n < 1) return;
        IsBusy = true;
        try
        {
            var made = await _state.Server.GenerateVariantsAsync(_rootTestId, n);
            Changed = true;
            Reload();
            // On success the message lists the new versions' codes, separated by commas. On
            // failure it shows the exception text instead.
            ResultMessage = string.Join(", ", made.Select(m => m.Code));
        }
        catch (Exception ex) { ResultMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void BeginEdit(VariantRowVm? row)
    {
        if (row == null) return;
        // The edit box starts from the current name, so an untouched commit is seen as unchanged.
        row.EditName = row.Name;
        row.IsEditing = true;
    }

    [RelayCommand]
    private async Task CommitEdit(VariantRowVm? row)
    {
        if (row == null) return;
        // Editing closes first, so a blank or unchanged name simply leaves the edit with nothing
        // sent.
        row.IsEditing = false;
        var name = row.EditName.Trim();
        if (name.Length == 0 || name == row.Name) return;
        // The row's name is updated only after the server rename returns, so a failed rename keeps
        // the old name.
        await _state.Server.RenameTestAsync(row.TestId, name);
        row.Name = name;
        Changed = true;
    }

    [RelayCommand]
    private void CancelEdit(VariantRowVm? row)
    {
        if (row != null) row.IsEditing = false;
    }

    [RelayCommand]
    private async Task DeleteVariant(VariantRowVm? row)
    {
        if (row == null) return;
        await DeleteAsync([row]);
    }

    [RelayCommand]
    private Task DeleteSelected() => DeleteAsync(Variants.Where(v => v.IsSelected).ToList());

    private async Task DeleteAsync(IReadOnlyList<VariantRowVm> rows)
    {
        foreach (var r in rows)
        {
            // A version that already has submissions is skipped, and its name goes into
            // ResultMessage. When several are skipped, the last one's name is the one left.
            if (_state.Server.TestHasSubmissions(r.TestId)) { ResultMessage = r.Name; continue; }
            await _state.Server.DeleteTestAsync(r.TestId);
            Changed = true;
        }
        // Reload runs once after the loop, so rows deleted from the server leave the list
        // together.
        Reload();
    }

    /// <summary>
    /// The preview gets both the root test and the chosen version's id.
    /// </summary>
    public TestPreviewDialogViewModel BuildPreview(int testId) => new(_state, _rootTestId, testId);
}
