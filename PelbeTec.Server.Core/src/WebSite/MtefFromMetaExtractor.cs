/*
 * Searches metafile bytes for an embedded MTEF equation payload. A WMF blob is walked through its
 * escape records and an EMF blob through its comment records. Each record's data is first tried as
 * an AppsMFCC payload via TryExtractFromAppsMfccPayload, then scanned for MTEF or DSMT markers.
 * When neither format is recognised, or neither walk yields a result, the whole blob is scanned
 * the same way. A successful result is a copy of the bytes from the matched position to the end of
 * the span that was searched.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace WebSite;

internal static partial class MtefFromMetaExtractor
{
    /// <summary>
    /// A payload starting with this prefix goes to TryExtractFromAppsMfccPayload before the generic
    /// marker scan.
    /// </summary>
    private static readonly byte[] APPsMFCC = Encoding.ASCII.GetBytes("AppsMFCC");
    private static readonly byte[] MTEF_ASCII = Encoding.ASCII.GetBytes("MTEF");
    private static readonly byte[] DSMT7_ASCII = Encoding.ASCII.GetBytes("DSMT7");
    private static readonly byte[] WINALL_ASCII = Encoding.ASCII.GetBytes("WinAllBasic");

    /// <summary>
    /// Blobs shorter than 8 bytes are rejected. A blob that looks like WMF or EMF but yields
    /// nothing still falls through to the heuristic scan over the whole blob.
    /// </summary>
    public static bool TryExtractMtef(ReadOnlySpan<byte> blob, out byte[]? mtef)
    {
        mtef = null;
        if (blob.Length < 8) return false;

        if (LooksLikeWmf(blob) && TryFromWmf(blob, out mtef)) return true;
        if (LooksLikeEmf(blob) && TryFromEmf(blob, out mtef)) return true;

        return TryFindMtefByHeuristic(blob, out mtef);
    }

    private static bool TryFromWmf(in ReadOnlySpan<byte> wmf, out byte[]? mtef)
    {
        mtef = null;
        int p = 0, len = wmf.Length;

        // Placeable Metafile header (optional)
        if (len >= 22 && ReadU32(wmf, 0) == 0x9AC6CDD7u)
        {
            // The placeable header is a fixed 22 bytes, and the standard header follows it.
            p += 22;
        }

        // Standard WMFHeader
        if (p + 18 > len) return false;

        // headerSize counts 16-bit words, so the usual 9 moves p forward by 18 bytes.
        ushort headerSize = ReadU16(wmf, p + 2);
        p += headerSize * 2;
        if (p > len) return false;

        // Iterate records
        while (p + 6 <= len)
        {
            // The record size is in 16-bit words and includes the 6-byte size and function prefix,
            // so anything under 3 stops the walk instead of looping in place. Inside checked, a
            // size too big for int throws OverflowException rather than wrapping.
            uint recSizeWords = ReadU32(wmf, p);
            if (recSizeWords < 3) break;
            int recBytes = checked((int)recSizeWords * 2);
            if (p + recBytes > len) break;

            ushort recFunc = ReadU16(wmf, p + 4);
            // Only the high byte of the function is compared, so any function whose high byte is 6
            // is treated as an escape.
            byte funcHigh = (byte)(recFunc >> 8);
            const byte META_ESCAPE = 6;

            if (funcHigh == META_ESCAPE && recBytes >= 10)
            {
                ushort escFunc = ReadU16(wmf, p + 6);
                // The data length comes from the escape's own count and is bounds-checked against
                // the whole blob, not against recBytes.
                ushort dataBytes = ReadU16(wmf, p + 8);
                int dataOffset = p + 10;

                if (dataOffset + dataBytes <= len)
                {
                    ReadOnlySpan<byte> data = wmf.Slice(dataOffset, dataBytes);
                    if (data.StartsWith(APPsMFCC) && TryExtractFromAppsMfccPayload(data, out var m1))
                    {
                        mtef = m1;
                        return true;
                    }

                    // If there is no AppsMFCC prefix, or that parse fails, the same escape data is
                    // scanned for markers.
                    if (TryFindMtefByHeuristic(data, out var m2))
                    {
                        mtef = m2;
                        return true;
                    }
                }
            }
            p += recBytes;
        }
        return false;
    }

    private static bool TryFromEmf(in ReadOnlySpan<byte> emf, out byte[]? mtef)
    {
        mtef = null;
        int p = 0, len = emf.Length;

        while (p + 8 <= len)
        {
            uint recType = ReadU32(emf, p);
            uint recSize = ReadU32(emf, p + 4);
            // Each EMF record starts with a uint32 type and a uint32 byte size. A size under 8, or
            // one running past the end, ends the walk.
            if (recSize < 8 || p + (long)recSize > len) break;

            // EMF_COMMENT = 0x46
            if (recType == 0x46)
            {
                ReadOnlySpan<byte> data = emf.Slice(p + 8, (int)recSize - 8);
                if (data.Length >= 4)
                {
                    // A leading uint32 that fits is taken as an inner length. For example,
                    // first=20 in 40 bytes of data makes maybe bytes 4..23; otherwise the whole
                    // comment data is used.
                    uint first = ReadU32(data, 0);
                    ReadOnlySpan<byte> maybe = data;
                    if (first > 0 && (4u + first) <= (uint)data.Length)
                        maybe = data.Slice(4, (int)first);

                    if (maybe.StartsWith(APPsMFCC))
                    {
                        if (TryExtractFromAppsMfccPayload(maybe, out var m1))
                        {
                            mtef = m1;
                            return true;
                        }
                    }

                    if (TryFindMtefByHeuristic(maybe, out var m2))
                    {
                        mtef = m2;
                        return true;
                    }
                }
            }
            p += (int)recSize;
        }
        return false;
    }

    private static bool TryFindMtefByHeuristic(in ReadOnlySpan<byte> data, out byte[]? mtef)
    {
        mtef = null;

        // 1) Trực tiếp "MTEF"
        int mIdx = IndexOf(data, MTEF_ASCII);
        // A literal "MTEF" wins outright, and the result runs from it to the end of the span.
        if (mIdx >= 0)
        {
            mtef = data.Slice(mIdx).ToArray();
            return true;
        }

        // 2) DSMT7 / DSMT5 / DSMT4 + version byte
        int dsIdx = FindDsmt(data);
        // Expects a version byte of 3 to 5 placed 5 or 4 bytes before the DSMT marker, trying 5
        // first. For a marker at 20, data[15] is checked, then data[16].
        if (dsIdx >= 4)
        {
            foreach (int back in new[] { 5, 4 })
            {
                int v = dsIdx - back;
                if (v >= 0 && data[v] >= 3 && data[v] <= 5)
                {
                    mtef = data.Slice(v).ToArray();
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the index of the first "DSMT" followed by an ASCII digit, or -1.
    /// </summary>
    private static int FindDsmt(in ReadOnlySpan<byte> data)
    {
        // tìm 'D','S','M','T','0'.. '9'
        for (int i = 0; i + 5 <= data.Length; i++)
        {
            if (data[i] == (byte)'D' && data[i + 1] == (byte)'S' &&
                data[i + 2] == (byte)'M' && data[i + 3] == (byte)'T' &&
                (data[i + 4] >= (byte)'0' && data[i + 4] <= (byte)'9'))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// EMF is identified by a first record of type 1 and " EMF" at offset 40, which reads
    /// little-endian as 0x464D4520.
    /// </summary>
    private static bool LooksLikeEmf(in ReadOnlySpan<byte> b)
    {
        // EMR_HEADER = 1, signature " EMF"
        return b.Length >= 44 && ReadU32(b, 0) == 1 && ReadU32(b, 40) == 0x464D4520;
    }

    private static bool LooksLikeWmf(in ReadOnlySpan<byte> b)
    {
        // Either the placeable key at offset 0, or a standard header of type 1 or 2 with a 9-word
        // header and version 0x100 or 0x300.
        if (b.Length >= 4 && ReadU32(b, 0) == 0x9AC6CDD7u) return true; // placeable

        if (b.Length >= 18)
        {
            ushort metaType = ReadU16(b, 0);
            ushort headerSize = ReadU16(b, 2);
            ushort version = ReadU16(b, 4);
            if ((metaType == 1 || metaType == 2) && headerSize == 9 && version is 0x300 or 0x100)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Little-endian read; Slice throws if the offset runs past the span.
    /// </summary>
    private static ushort ReadU16(in ReadOnlySpan<byte> s, int o) =>
        BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(o, 2));

    private static uint ReadU32(in ReadOnlySpan<byte> s, int o) =>
        BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(o, 4));

    /// <summary>
    /// Naive forward search; an empty needle matches at 0.
    /// </summary>
    private static int IndexOf(in ReadOnlySpan<byte> hay, in ReadOnlySpan<byte> needle)
    {
        if (needle.Length == 0) return 0;
        for (int i = 0; i <= hay.Length - needle.Length; i++)
        {
            if (hay[i] != needle[0]) continue;
            int j = 1;
            for (; j < needle.Length; j++)
                if (hay[i + j] != needle[j]) break;
            if (j == needle.Length) return i;
        }
        return -1;
    }

    /// <summary>
    /// Backward search that returns the last start index; an empty needle yields hay.Length.
    /// </summary>
    private static int LastIndexOf(in ReadOnlySpan<byte> hay, in ReadOnlySpan<byte> needle)
    {
        if (needle.Length == 0) return hay.Length;
        for (int i = hay.Length - needle.Length; i >= 0; i--)
        {
            int j = 0;
            for (; j < needle.Length; j++)
                if (hay[i + j] != needle[j]) break;
            if (j == needle.Length) return i;
        }
        return -1;
    }
}
