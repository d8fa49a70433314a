/*
 * Turns Word numbering definitions into plain-text list markers for paragraphs. The constructor
 * reads the numbering part once, mapping each numbering instance to its abstract definition and
 * each level of that definition to its format, level text and start value. MarkerFor uses those
 * maps plus per-(numId, level) counters, which each call advances. Calls must follow document
 * order, because each call moves its list's counter and clears deeper levels. Without a numbering
 * part or any mapped instance, every call returns an empty string.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Server.Core.WordImport;

/// <summary>
/// numbering.xml'den sıra numarası/harf üretir (örn. küme sonu "c)"). Kendi sayacını yönetmek OpenXML'in
/// paragraf düz metnindeki numaraları okuyamama eksiğini giderir: her listeye ilk girişte Start'tan başlar,
/// nested liste seviyeleri (ilk-madde istisnası) de çalışır.
/// </summary>
internal sealed class NumberingResolver
{
    private readonly Dictionary<int, int> _numToAbstract = new();
    private readonly Dictionary<int, Dictionary<int, LevelDef>> _abstractLevels = new();
    /// <summary>
    /// Counters are keyed by (numId, level), so each list and level counts on its own; when a
    /// level advances, the deeper levels of that list start again from their Start.
    /// </summary>
    private readonly Dictionary<(int NumId, int Lvl), int> _counters = new();
    /// <summary>
    /// False when the part is missing, reading it throws, or no instance maps to a definition;
    /// MarkerFor then returns "" and leaves the counters alone.
    /// </summary>
    private readonly bool _available;

    public NumberingResolver(MainDocumentPart main)
    {
        var part = main.NumberingDefinitionsPart;
        if (part?.Numbering == null) { _available = false; return; }
        try
        {
            foreach (var an in part.Numbering.Elements<AbstractNum>())
            {
                // Abstract definitions without an id are skipped; a level without an index lands
                // at 0, and a repeated index overwrites the earlier one.
                int aid = an.AbstractNumberId?.Value ?? -1;
                if (aid < 0) continue;
                var levels = new Dictionary<int, LevelDef>();
                foreach (var lvl in an.Elements<Level>())
                {
                    int idx = lvl.LevelIndex?.Value ?? 0;
                    var fmt = lvl.NumberingFormat?.Val?.Value;
                    string numFmt = fmt == null ? "decimal" : NumFmtName(fmt.Value);
                    string lvlText = lvl.LevelText?.Val?.Value ?? "%1.";
                    int start = lvl.StartNumberingValue?.Val?.Value ?? 1;
                    levels[idx] = new LevelDef(numFmt, lvlText, start);
                }
                _abstractLevels[aid] = levels;
            }
            foreach (var ni in part.Numbering.Elements<NumberingInstance>())
            {
                int nid = ni.NumberID?.Value ?? -1;
                int? aid = ni.AbstractNumId?.Val?.Value;
                // Instances lacking either id are dropped, so paragraphs pointing at them get no
                // marker.
                if (nid >= 0 && aid != null) _numToAbstract[nid] = aid.Value;
            }
            _available = _numToAbstract.Count > 0;
        }
        catch { _available = false; }
    }

    /// <summary>Paragrafın numaralı-liste düz metin karşılığı (değilse ""). Liste içindeki sırasına göre üretilir.</summary>
    public string MarkerFor(Paragraph p)
    {
        if (!_available) return "";
        var np = p.ParagraphProperties?.NumberingProperties;
        int? numId = np?.NumberingId?.Val?.Value;
        if (numId == null || numId == 0) return "";        // 0 = "numbering yok" özel numId
        int lvlIdx = (int?)np?.NumberingLevelReference?.Val?.Value ?? 0;
        if (!_numToAbstract.TryGetValue(numId.Value, out var abstractId)) return "";
        if (!_abstractLevels.TryGetValue(abstractId, out var levels) || !levels.TryGetValue(lvlIdx, out var def)) return "";
        var key = (numId.Value, lvlIdx);
        // The first paragraph of a list level takes Start and later ones add one, so Start 1 gives
        // 1, 2, 3.
        int current = _counters.TryGetValue(key, out var n) ? n + 1 : def.Start;
        _counters[key] = current;
        // Clearing deeper counters restarts a nested list at its Start after the parent advances
        // (a, b, then a again under the next item); ToList is needed because removing keys while
        // enumerating them would throw.
        foreach (var deeper in _counters.Keys.Where(k => k.NumId == numId.Value && k.Lvl > lvlIdx).ToList()) _counters.Remove(deeper);
        string value = FormatNumber(current, def.NumFmt);
        // Only this level's own placeholder is filled first: level 1 with text "%1.%2." and value
        // 3 becomes "%1.3.".
        var marker = def.LvlText.Replace("%" + (lvlIdx + 1), value);
        // A level text with no placeholder at all is replaced by the value plus ")", so 3 in
        // lowerletter gives "c)".
        if (marker == def.LvlText && !def.LvlText.Contains('%')) marker = value + ")";   // % içermeyen garip şablon
        else if (marker.Contains('%')) marker = Regex.Replace(marker, @"%(\d)", m =>
        {
            // Remaining placeholders name other levels, with digit 1 meaning level 0; each uses
            // that level's current counter, else its Start, else 1. With level 0 at 2, "%1.3."
            // becomes "2.3.".
            int pl = m.Groups[1].Value[0] - '1';
            var pd = levels.TryGetValue(pl, out var d) ? d : null;
            int pv = _counters.TryGetValue((numId.Value, pl), out var c) ? c : pd?.Start ?? 1;
            return FormatNumber(pv, pd?.NumFmt ?? "decimal");
        });
        // Trailing spaces are trimmed and one space is added so the marker can prefix the
        // paragraph text.
        return marker.TrimEnd() + " ";
    }

    private static string NumFmtName(NumberFormatValues v)
    {
        if (v == NumberFormatValues.LowerLetter) return "lowerletter";
        if (v == NumberFormatValues.UpperLetter) return "upperletter";
        if (v == NumberFormatValues.LowerRoman) return "lowerroman";
        if (v == NumberFormatValues.UpperRoman) return "upperroman";
        if (v == NumberFormatValues.DecimalZero) return "decimalzero";
        if (v == NumberFormatValues.Bullet) return "bullet";
        return "decimal";
    }

    /// <summary>
    /// Any name without a case here, including "bullet", prints the plain number; decimalzero pads
    /// to two digits, so 7 gives "07".
    /// </summary>
    private static string FormatNumber(int n, string fmt) => fmt switch
    {
        "lowerletter" => ToLetter(n, true),
        "upperletter" => ToLetter(n, false),
        "lowerroman" => ToRoman(n).ToLowerInvariant(),
        "upperroman" => ToRoman(n),
        "decimalzero" => n.ToString("00", CultureInfo.InvariantCulture),
        _ => n.ToString(CultureInfo.InvariantCulture)
    };

    private static string ToLetter(int n, bool lower)
    {
        if (n < 1) return "";
        var sb = new StringBuilder();
        // Decrementing before each digit gives bijective base 26: 26 gives "z" and 27 gives "aa";
        // values below 1 give "".
        while (n > 0) { n--; sb.Insert(0, (char)((lower ? 'a' : 'A') + (n % 26))); n /= 26; }
        return sb.ToString();
    }

    private static string ToRoman(int n)
    {
        // Values outside 1 to 3999 come back as plain digits.
        if (n < 1 || n > 3999) return n.ToString();
        int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        var res = new StringBuilder();
        // Greedy subtraction over a table that includes subtractive pairs: 14 gives X then IV,
        // "XIV".
        for (int i = 0; i < values.Length; i++) while (n >= values[i]) { res.Append(numerals[i]); n -= values[i]; }
        return res.ToString();
    }

    private sealed record LevelDef(string NumFmt, string LvlText, int Start);
}
