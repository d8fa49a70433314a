using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace PelbeTec.Shared;

/// <summary>
/// Localization dictionary. STATELESS at every consumption point:
/// Loc.T("key") always resolves against the CURRENT language at call time; no code may capture a
/// string into state and reuse it later. That is what makes a mid-run language switch safe.
///
/// Resolution order per key: current language -> English (fallback) -> the key itself.
/// Thread-safe: the run loop renders on its own thread while the UI switches language.
/// </summary>
public static class Loc
{
    private static readonly object Gate = new();
    /// <summary>
    /// Gate and Cache must stay declared above _current. Static initializers run in textual order,
    /// and Load(Fallback) needs both already set.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Cache = new(StringComparer.Ordinal);
    // Reference reads/writes are atomic; both dictionaries start as English.
    private static volatile IReadOnlyDictionary<string, string> _current = Load(Fallback);
    /// <summary>
    /// Volatile so reader threads see swapped tables without taking Gate.
    /// </summary>
    private static volatile IReadOnlyDictionary<string, string> _fallback = _current;
    private static volatile string _language = Fallback;

    public const string Fallback = "en";

    /// <summary>The 7 supported languages (order = the language-picker order) with their native names.</summary>
    public static readonly IReadOnlyList<LanguageInfo> Supported = new LanguageInfo[]
    {
        new("en", "English"),        new("vi", "Tiếng Việt"),      new("es", "Español"),
        new("fr", "Français"),       new("de", "Deutsch"),         new("pt", "Português (Brasil)"),
        new("id", "Bahasa Indonesia"),
    };

    /// <summary>Raised (on the caller's thread) after the language actually changes.</summary>
    public static event Action Changed;

    /// <summary>The active language code.</summary>
    public static string Language => _language;

    /// <summary>Normalizes a culture/code to a supported language code ("vi-VN" -> "vi"); null if unsupported/unknown.</summary>
    public static string Normalize(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Example: " pt_BR " becomes "pt-br" and then "pt". A leading dash (dash == 0) keeps the
        // whole string, which matches no code.
        var c = code.Trim().Replace('_', '-').ToLowerInvariant();
        var dash = c.IndexOf('-');
        if (dash > 0) c = c.Substring(0, dash);
        foreach (var l in Supported) if (l.Code == c) return c;
        return null;
    }

    /// <summary>The OS display language, mapped to a supported language code; falls back to English.</summary>
    public static string DetectOsLanguage()
        => Normalize(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
        ?? Normalize(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName)
        ?? Fallback;

    /// <summary>
    /// Single source of truth for startup language: PELBETEC_LANG override > saved setting >
    /// OS display language — normalized to a supported code (else English).
    /// </summary>
    public static string ResolveStartup(string saved)
        => Normalize(Environment.GetEnvironmentVariable("PELBETEC_LANG"))
        ?? Normalize(saved)
        ?? DetectOsLanguage();

    /// <summary>
    /// Switches the language without a restart: loads the tables, then raises Changed if the language changed.
    /// Unknown/null codes fall back to English. Returns the applied code.
    /// </summary>
    public static string SetLanguage(string code)
    {
        var applied = Normalize(code) ?? Fallback;
        bool changed;
        lock (Gate)
        {
            // Compared before the swap, so re-applying the active language reloads from cache and
            // raises nothing.
            changed = applied != _language;
            // Gate is taken again inside Load, which works because Monitor locks are reentrant.
            _current = Load(applied);
            _fallback = Load(Fallback);
            _language = applied;
        }
        // Raised after Gate is released, so handlers that call T or SetLanguage never run under
        // the lock.
        if (changed) Changed?.Invoke();
        return applied;
    }

    /// <summary>Looks up a key; falls back to English, then to the key itself, so a missing key is visible but never breaks the UI.</summary>
    public static string T(string key)
    {
        if (_current.TryGetValue(key, out var value)) return value;
        if (_fallback.TryGetValue(key, out var fb)) return fb;
        return key;
    }

    /// <summary>T + string.Format with CURRENT-culture formatting. Looks up the CURRENT language's template first, then English's.</summary>
    public static string F(string key, params object[] args)
    {
        // A template whose placeholders don't fit args falls through to English's template, then
        // to the raw key.
        if (_current.TryGetValue(key, out var fmt) && TryFormat(fmt, args, out var s)) return s;
        if (_fallback.TryGetValue(key, out var fb) && TryFormat(fb, args, out s)) return s;
        return key;
    }

    /// <summary>
    /// Count-aware lookup: the one form for 1 (and for 0 in fr/pt, which treat 0 as singular),
    /// the other form otherwise.
    /// </summary>
    public static string Plural(int n, string oneKey, string otherKey)
    {
        // n becomes the template's {0}. Example: n = 0 picks oneKey in "fr" but otherKey in "en".
        var singular = n == 1 || (n == 0 && (_language == "fr" || _language == "pt"));
        return F(singular ? oneKey : otherKey, n);
    }

    /// <summary>True when <paramref name="code"/> ships a translation for <paramref name="key"/> (translator coverage tests).</summary>
    public static bool Has(string code, string key) => Load(code).ContainsKey(key);

    /// <summary>All (key -> value) pairs of a language's raw resource; empty for an unknown code. Key-set parity tests across languages.</summary>
    public static IReadOnlyDictionary<string, string> Table(string code) => Load(code);

    private static bool TryFormat(string format, object[] args, out string result)
    {
        // Extra args are ignored. Only a placeholder index beyond args or malformed braces throws.
        try { result = string.Format(CultureInfo.CurrentCulture, format, args); return true; }
        catch (FormatException) { result = ""; return false; } // mis-translated "{0}" slot lands here; caller falls back
    }

    /// <summary>Loads (and memoizes) one language's raw table from its embedded resource; empty dictionary for an unknown code.</summary>
    private static IReadOnlyDictionary<string, string> Load(string code)
    {
        lock (Gate)
        {
            // Unknown codes are cached too, as empty tables, so each missing resource is probed
            // once.
            if (Cache.TryGetValue(code, out var cached)) return cached;
            var loaded = ReadEmbedded(code);
            Cache[code] = loaded;
            return loaded;
        }
    }

    private static IReadOnlyDictionary<string, string> ReadEmbedded(string code)
    {
        // The code is used verbatim in the resource name, so it must already be a normalized
        // lowercase code.
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream("PelbeTec.Strings." + code + ".json");
        if (stream == null) return new Dictionary<string, string>(0, StringComparer.Ordinal);
        // Deserialize yields null for a JSON null literal. The copy forces ordinal, case-sensitive
        // keys.
        return new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>(), StringComparer.Ordinal);
    }
}
