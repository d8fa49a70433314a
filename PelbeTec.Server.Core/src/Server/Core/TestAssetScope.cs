namespace PelbeTec.Server.Core;

/// <summary>
/// A test's own asset folder: pictures of a test with scope <c>s</c> live in <c>assets/s/</c> under the
/// exam (or library) folder and are referenced as <c>assets/s/name</c>.
/// </summary>
public static class TestAssetScope
{
    public static string New() => "t" + Guid.NewGuid().ToString("N")[..12];

    public static string DirOf(string rootDir, string scope) => Path.Combine(rootDir, "assets", scope);

    public static string PrefixOf(string scope) => "assets/" + scope;
}
