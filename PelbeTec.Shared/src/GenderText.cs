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

    /// <summary>"Nam" or "Nữ", as genders are stored, from what an imported sheet says.</summary>
    public static string Normalize(string gender)
    {
        var g = gender.Trim();
        if (g.Equals("Nam", StringComparison.OrdinalIgnoreCase) || g.Equals("M", StringComparison.OrdinalIgnoreCase)
            || g.Equals("Male", StringComparison.OrdinalIgnoreCase) || g == Display("Nam")) return "Nam";
        if (g.Equals("Nữ", StringComparison.OrdinalIgnoreCase) || g.Equals("Nu", StringComparison.OrdinalIgnoreCase)
            || g.Equals("F", StringComparison.OrdinalIgnoreCase) || g.Equals("Female", StringComparison.OrdinalIgnoreCase)
            || g == Display("Nữ")) return "Nữ";
        return g;
    }
}
