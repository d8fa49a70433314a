/*
 * Gives the license folder: the machine-wide application data folder on Windows, the user's local
 * application data elsewhere, then a fixed two-level subfolder.
 */
using System.Runtime.InteropServices;

namespace PelbeTec.Server.Core;

/// <summary>Where license.token, machine.id and time.anchor are kept.</summary>
public static class LicensePaths
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.LocalApplicationData),
        "PelbeTec", "license");
}
