/*
 * Keeps a clock that never moves backwards by storing the highest time seen in time.anchor.
 * EffectiveNow returns the later of the local clock and that anchor, and Seed can push the anchor
 * forward.
 */
namespace PelbeTec.Server.Core;

public static class TimeRatchet
{
    private static string Dir => LicensePaths.Dir;
    private static string AnchorPath => Path.Combine(Dir, "time.anchor");

    public static DateTime EffectiveNow()
    {
        var now = DateTime.Now;
        var high = Read();
        if (now > high) { Write(now); return now; }
        return high;
    }

    public static void Seed(DateTime serverNow)
    {
        if (serverNow > Read()) Write(serverNow);
    }

    private static DateTime Read()
    {
        // A missing or unparseable anchor reads as DateTime.MinValue, so the local clock wins.
        try { return File.Exists(AnchorPath) && DateTime.TryParse(File.ReadAllText(AnchorPath).Trim(), out var t) ? t : DateTime.MinValue; }
        catch { return DateTime.MinValue; }
    }

    private static void Write(DateTime t)
    { try { Directory.CreateDirectory(Dir); File.WriteAllText(AnchorPath, t.ToString("O")); } catch { } }
}
