using System;

namespace WebSite;

internal static partial class MtefFromMetaExtractor
{
    /// <summary>
    /// MathType's "AppsMFCC" comment: the signature, a version word, the total and this
    /// record's data length, a zero-ended application name, then the MTEF bytes.
    /// </summary>
    private static bool TryExtractFromAppsMfccPayload(ReadOnlySpan<byte> data, out byte[]? mtef)
    {
        mtef = null;
        const int header = 8 + 2 + 4 + 4;
        if (data.Length <= header || !data.StartsWith(APPsMFCC)) return false;
        int dataLen = (int)Math.Min(ReadU32(data, 14), (uint)(data.Length - header));
        var rest = data.Slice(header, dataLen);
        int nul = rest.IndexOf((byte)0);
        if (nul < 0 || nul + 1 >= rest.Length) return false;
        var body = rest.Slice(nul + 1);
        // MTEF 3–5 starts with its version byte; MathType's own payload names its font
        // encoding ("WinAllBasic…") or its app key ("DSMT7") near the end.
        if (body[0] is >= 3 and <= 5
            && (LastIndexOf(body, WINALL_ASCII) >= 0 || LastIndexOf(body, DSMT7_ASCII) >= 0))
        {
            mtef = body.ToArray();
            return true;
        }
        return TryFindMtefByHeuristic(body, out mtef);
    }
}
