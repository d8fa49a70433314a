using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.Core.Library;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>ViewModel hộp sửa/thêm thông tin thí sinh trong Thư viện (sửa trực tiếp vào
/// bảng <c>students</c>). Dùng chung cho "sửa 1 thí sinh" và "thêm thí sinh" — mặc định
/// (<paramref name="existing"/> == null) là thêm mới; có đối tượng là sửa của đúng thí sinh đó.</summary>
public sealed partial class StudentDialogViewModel : ObservableObject
{
    private readonly LibraryRepository _lib;
    /// <summary>
    /// Null means the dialog adds a new candidate; a value means it edits that library row.
    /// </summary>
    private readonly int? _id;

    public string Title { get; }
    /// <summary>
    /// The order must match GenderIndex: 0 is "—" (unknown), 1 is Nam, 2 is Nữ.
    /// </summary>
    public ObservableCollection<string> Genders { get; } = new() { "—", GenderText.Display("Nam"), GenderText.Display("Nữ") };

    /// <summary>Ghi nhận có thay đổi (dùng để quyết định tải lại Thư viện khi đóng hộp).</summary>
    public bool Changed { get; private set; }

    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _group = "";
    [ObservableProperty] private string _birthday = "";
    [ObservableProperty] private int _genderIndex;              // 0 = Không rõ, 1 = Nam, 2 = Nữ
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _status = "";

    public StudentDialogViewModel(LibraryRepository lib, LibStudent? existing)
    {
        _lib = lib;
        _id = existing?.Id;
        Title = existing is null ? Loc.T("srv.add_candidate") : Loc.T("srv.edit_candidate");
        if (existing is not null)
        {
            Code = existing.Code;
            FullName = existing.FullName;
            Group = existing.Group ?? "";
            Birthday = existing.Birthday ?? "";
            // Any stored gender other than "Nam" or "Nữ", including null, shows as index 0, and
            // index 0 saves back as null.
            GenderIndex = existing.Gender switch { "Nam" => 1, "Nữ" => 2, _ => 0 };
        }
    }

    public async Task<bool> SaveAsync()
    {
        // Ignores a second save while one is still running.
        if (Busy) return false;
        // The code is checked after trimming, so a whitespace-only code is rejected before any
        // database call.
        string code = Code.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            Status = Loc.T("srv.candidate_code_cannot_be_empty");
            return false;
        }

        Busy = true;
        Status = Loc.T("srv.saving");
        try
        {
            string name = FullName.Trim();
            // Blank optional fields are stored as null, not as empty strings.
            string? grp = string.IsNullOrWhiteSpace(Group) ? null : Group.Trim();
            string? dob = string.IsNullOrWhiteSpace(Birthday) ? null : Birthday.Trim();
            string? gender = GenderIndex switch { 1 => "Nam", 2 => "Nữ", _ => null };
            if (_id is int id)
                await _lib.UpdateStudentAsync(id, code, name, grp, dob, gender);
            else
                await _lib.AddStudentAsync(code, name, grp, dob, gender);

            // Changed is set only after a successful write, so a failed save leaves it false.
            Changed = true;
            return true;
        }
        catch (System.Exception ex) when (ex.Message.Contains("UNIQUE", System.StringComparison.OrdinalIgnoreCase))
        {
            Status = Loc.F("srv.code_already_exists_for_another_candidat", code);
            return false;
        }
        catch (System.Exception ex)
        {
            Status = Loc.F("srv.save_error", ex.Message);
            return false;
        }
        finally
        {
            Busy = false;
        }
    }
}
