/*
 * Turns any media file name into a plain ASCII name and makes it unique within a caller-owned set
 * of names already taken.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PelbeTec.Server.Core.FormatImport;

internal static class MediaFileName
{
    /// <summary>
    /// Adds the result to used; on a clash it appends _1, _2 and so on before the extension, e.g.
    /// a.png taken gives a_1.png, then a_2.png.
    /// </summary>
    public static string SafeUnique(string fileName, HashSet<string> used)
    {
        var slug = Slug(fileName);
        var baseName = Path.GetFileNameWithoutExtension(slug);
        var ext = Path.GetExtension(slug);
        var candidate = slug;
        var i = 1;
        while (!used.Add(candidate))
            candidate = $"{baseName}_{i++}{ext}";
        return candidate;
    }

    private static string Slug(string fileName)
    {
        var name = string.IsNullOrWhiteSpace(fileName) ? "media" : fileName;
        var ext = Path.GetExtension(name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var sb = new StringBuilder(stem.Length);
        foreach (var ch in stem)
        {
            // Runs of other characters collapse to one underscore and leading ones are dropped, so
            // My Photo (1).PNG gives My_Photo_1.PNG after trimming.
            if (ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '-')
                sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '_')
                sb.Append('_');
        }

        var safeStem = sb.ToString().Trim('_', '.');
        if (safeStem.Length == 0)
            safeStem = "media";

        var extSb = new StringBuilder(ext.Length);
        foreach (var ch in ext)
        {
            if (ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '.')
                extSb.Append(ch);
        }

        return safeStem + extSb.ToString();
    }
}
