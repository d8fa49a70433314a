using System.Runtime.CompilerServices;

namespace PelbeTec.Tests;

internal static class TestHome
{
    /// <summary>
    /// Before any test: the apps' local and roaming data folders (app.db, exams, the licence, settings)
    /// point into a temporary folder, so no test reads or changes the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("pt-home").FullName;
        foreach (var (variable, folder) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(home, folder)).FullName);
    }
}
