using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Shared;


namespace PelbeTec.Server.App.ViewModels;

/// <summary>
/// Hộp thoại chỉnh giờ trong ca thi: nhập số phút (gõ tay hoặc bấm nút có sẵn)
/// rồi chọn "+" để cộng thêm hoặc "−" để trừ bớt.
/// </summary>
public sealed partial class AdjustTimeDialogViewModel : ObservableObject
{
    public string ScopeText { get; }
    /// <summary>
    /// Only Confirm sets this, so a dialog closed any other way reads as cancelled.
    /// </summary>
    public bool Confirmed { get; private set; }

    /// <summary>Số phút gõ tay hoặc chọn từ nút có sẵn.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionHint))]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _minutesText = "5";
    /// <summary>true = nút "+" thêm giờ, false = nút "−" trừ bớt.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionHint))]
    private bool _isAdd = true;

    public AdjustTimeDialogViewModel(string scopeText) { ScopeText = scopeText; }

    public string ActionHint
    {
        get
        {
            var m = Minutes;
            if (m <= 0) return Loc.T("srv.enter_a_number_of_minutes_0");
            return IsAdd ? Loc.F("srv.added_minutes", m) : Loc.F("srv.removed_minutes", m);
        }
    }

    private int Minutes
    {
        get
        {
            // Blank, non-numeric, zero and negative text all give 0, which ActionHint and IsValid
            // treat as "no minutes entered". SignedSeconds is then 0. Example: "10" with IsAdd
            // false gives -600.
            if (!int.TryParse((MinutesText ?? "").Trim(), out var n) || n <= 0) return 0;
            return n;
        }
    }

    /// <summary>Dương = cộng thêm giờ; âm = trừ bớt giờ.</summary>
    public int SignedSeconds => (IsAdd ? 1 : -1) * Minutes * 60;
    /// <summary>
    /// This depends only on MinutesText, so IsAdd does not need to notify it.
    /// </summary>
    public bool IsValid => Minutes > 0;

    /// <summary>Nút "+" — cộng thêm giờ.</summary>
    [RelayCommand] private void SetAdd() => IsAdd = true;
    /// <summary>Nút "−" — trừ bớt giờ.</summary>
    [RelayCommand] private void SetSubtract() => IsAdd = false;

    /// <summary>Nút có sẵn — điền số phút vào ô nhập.</summary>
    [RelayCommand] private void Preset(string? m)
    {
        // A null or empty preset leaves the typed text as it is.
        if (!string.IsNullOrEmpty(m)) MinutesText = m;
    }

    public void Confirm() { Confirmed = true; }
}
