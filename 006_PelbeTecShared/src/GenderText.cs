namespace PelbeTec.Shared;

/// <summary>Gender is stored as "Nam" / "Nữ"; this gives the text shown in the current language.</summary>
public static class GenderText
{
    public static string Display(string? stored) => stored switch
    {
        "Nam" => Loc.T("common.male"),
        "Nữ" => Loc.T("common.female"),
        _ => stored ?? "",
    };
}
