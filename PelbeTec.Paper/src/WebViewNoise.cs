namespace PelbeTec.Paper;

/// <summary>Tells the harmless web view start-up failures from real ones.</summary>
public static class WebViewNoise
{
    /// <summary>E_ABORT: the web view was closed or replaced before it finished starting.</summary>
    const int EAbort = unchecked((int)0x80004004);

    /// <summary>
    /// True when <paramref name="ex"/> (or an exception inside it) is an aborted web view
    /// initialisation, which callers leave out of crash.log and telemetry.
    /// </summary>
    public static bool IsWebView2InitAborted(Exception? ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
            if (e.HResult == EAbort)
                return true;
        return false;
    }
}
