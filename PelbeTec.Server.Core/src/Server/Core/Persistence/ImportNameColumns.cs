namespace PelbeTec.Server.Core.Persistence;

/// Column detection for roster import/repair. This module only decides which preview column is the candidate
/// family-name column and how the family + given cells combine into one roster value.
public static class ImportNameColumns
{
    private static readonly string[] FamilyPhrases =
    [
        "last name", "surname", "family name", "apellido", "nom de famille", "nachname",
        "familienname", "sobrenome", "apelido", "nama belakang", "nama keluarga"
    ];

    /// Header index of the dedicated family-name column, or -1. English/multi-language family phrases first; only
    /// if none match does the bare headers "tên", or a separate "prénom"/"nom" pair in the same header set, count.
    public static int FindFamilyColumn(IReadOnlyList<string> header)
    {
        // Null headers become empty, and trailing colons and spaces are dropped, so "Surname:"
        // compares as "surname".
        var h = header.Select(x => (x ?? "").Trim().TrimEnd(':', ' ').ToLowerInvariant()).ToArray();
        for (var i = 0; i < h.Length; i++)
        {
            // Substring match, so a header like "student last name" also counts. The first
            // matching column wins.
            if (FamilyPhrases.Any(p => h[i].Contains(p))) { return i; }
        }

        // Only an exact "tên" header turns on the Vietnamese family headers. "họ và tên" alone
        // does not.
        var viet = h.Contains("tên");
        var french = h.Any(x => x.Contains("prénom") || x.Contains("prenom"));
        for (var i = 0; i < h.Length; i++)
        {
            // These are exact matches, unlike the substring phrase check above.
            if ((viet && h[i] is "họ" or "họ đệm" or "họ lót" or "họ và đệm" or "họ và tên đệm")
                || (french && h[i] == "nom"))
            {
                return i;
            }
        }
        return -1;
    }

    /// Combines the two half-cells into one roster value: Vietnamese puts the family name first (Nguyễn Văn An),
    /// everything else puts the given name first (John Smith).
    public static string Join(string given, string family, string language)
    {
        given = (given ?? "").Trim();
        family = (family ?? "").Trim();
        // A missing half yields the other half alone, with no stray space. Two empty halves yield
        // "".
        if (family.Length == 0)
        {
            return given;
        }
        if (given.Length == 0)
        {
            return family;
        }
        // Only the exact code "vi" puts the family name first. "VI" or "vi-VN" puts the given name
        // first.
        return language == "vi" ? $"{family} {given}" : $"{given} {family}";
    }
}
