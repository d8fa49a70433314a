/*
 * Replaces email addresses, dotted-quad IPv4 addresses, the user folder name in Windows, Linux and
 * macOS home paths, and runs of six or more digits with placeholders. The replacements run in that
 * order, so each later pattern sees the placeholders left by the earlier ones rather than the raw
 * text.
 */
using System.Text.RegularExpressions;

namespace PelbeTec.Telemetry;

/// <summary>Takes personal data out of messages and stack traces before they are queued.</summary>
public static partial class PiiScrubber
{
    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();
    [GeneratedRegex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b")]
    private static partial Regex IPv4();
    [GeneratedRegex(@"(?i)([A-Z]:\\(?:Users|Documents and Settings)\\|/home/|/Users/)[^\\/\s:]+")]
    private static partial Regex UserFolder();
    [GeneratedRegex(@"\b\d{6,}\b")]
    private static partial Regex LongNumber();

    public static string Scrub(string? s)
    {
        // Null and empty input both give an empty string, so callers always get a non-null result.
        if (string.IsNullOrEmpty(s)) return "";
        s = Email().Replace(s, "<email>");
        s = IPv4().Replace(s, "<ip>");
        // $1 keeps the matched prefix and only the folder name is replaced, so
        // C:\Users\someone\app.log becomes C:\Users\<user>\app.log.
        s = UserFolder().Replace(s, "$1<user>");
        return LongNumber().Replace(s, "<n>");
    }
}
