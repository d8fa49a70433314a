/*
 * Walks a WMF byte stream record by record, replays each record as IGdi calls, and ends with
 * Footer. An optional placeable header supplies the bounds and units per inch; otherwise the first
 * nonzero window-extent record sizes the picture. Sizing runs once, through a local function that
 * calls EmfHeader and sets anisotropic mapping so the window fills the bitmap; later map-mode
 * records are then skipped. Created objects fill a handle table that reuses the lowest free slot,
 * so select and delete records find them by index. A record under 6 bytes, one running past the
 * data, or one with function 0 ends the walk.
 */
using System.Buffers.Binary;
using System.Text;

namespace PelbeTec.Server.Core.WordImport.Wmf;

/// <summary>
/// WMF record walker → <see cref="IGdi"/> (the records equation and clip-art previews use).
/// The picture is sized from the placeable header (96 dpi) or else from its window extent.
/// </summary>
internal sealed class WmfParser
{
    /// <summary>
    /// Caps each side of the picture passed to EmfHeader.
    /// </summary>
    const int MaxSide = 4096;

    public void Parse(byte[] b, IGdi gdi)
    {
        int p = 0;
        short bl = 0, bt = 0, br = 0, bb = 0, inch = 0;
        if (b.Length >= 22 && BinaryPrimitives.ReadUInt32LittleEndian(b) == 0x9AC6CDD7u)
        {
            (bl, bt, br, bb, inch) = (S(b, 6), S(b, 8), S(b, 10), S(b, 12), S(b, 14));
            // The placeable header, recognised by its 32-bit signature, takes 22 bytes: bounds at
            // offsets 6 to 12 and units per inch at 14.
            p = 22;
        }
        // Without room for the 18-byte standard header no call is made at all, not even Header.
        if (p + 18 > b.Length) return;
        // Skips the standard header by its own size in 16-bit words, for example 9 words = 18
        // bytes.
        p += BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p + 2)) * 2;
        gdi.Header();
        var objs = new List<IGdiObject?>();
        // With handles 0, 1 and 2 taken and 1 deleted, the next created object gets 1.
        int Slot(IGdiObject? o)
        {
            int i = objs.IndexOf(null);
            if (i < 0) { objs.Add(o); return objs.Count - 1; }
            objs[i] = o;
            return i;
        }
        bool sized = false;
        void Size(int w, int h)
        {
            // Only the first nonzero size counts; later calls return at once.
            if (sized || w == 0 || h == 0) return;
            sized = true;
            gdi.EmfHeader(0, 0, Math.Min(Math.Abs(w), MaxSide), Math.Min(Math.Abs(h), MaxSide));
            gdi.SetMapMode(8);   // MM_ANISOTROPIC: the window maps onto the whole picture
        }
        // Bounds 0 to 2880 at 1440 units per inch give 2880 × 96 / 1440 = 192 pixels.
        if (inch > 0) Size((br - bl) * 96 / inch, (bb - bt) * 96 / inch);
        // The window covers the bounds, so their logical coordinates fill the bitmap.
        if (sized) { gdi.SetWindowOrgEx(bl, bt, null); gdi.SetWindowExtEx(br - bl, bb - bt, null); }

        while (p + 6 <= b.Length)
        {
            // Sizes are stored in 16-bit words; doubling in a long avoids overflow.
            long size = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p)) * 2L;
            int fn = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p + 4));
            if (size < 6 || p + size > b.Length || fn == 0) break;
            int a = p + 6;   // parameters: 16-bit words, in reverse order of the GDI call's arguments
            short W(int i) => S(b, a + i * 2);
            switch (fn)
            {
                case 0x0201: gdi.SetBkColor(I(b, a)); break;
                case 0x0102: gdi.SetBkMode(W(0)); break;
                // Once sized, the anisotropic mode set by Size is kept.
                case 0x0103: if (!sized) gdi.SetMapMode(W(0)); break;
                case 0x0104: gdi.SetRop2(W(0)); break;
                case 0x0106: gdi.SetPolyFillMode(W(0)); break;
                case 0x0209: gdi.SetTextColor(I(b, a)); break;
                case 0x012E: gdi.SetTextAlign(W(0)); break;
                case 0x020B: gdi.SetWindowOrgEx(W(1), W(0), null); break;
                // Reads the extent as 1440 units per inch, so 2880 becomes 192 pixels; the window
                // extent is set whether or not this sized the picture.
                case 0x020C: Size(W(1) * 96 / 1440, W(0) * 96 / 1440); gdi.SetWindowExtEx(W(1), W(0), null); break;
                case 0x020D: gdi.SetViewportOrgEx(W(1), W(0), null); break;
                case 0x020E: gdi.SetViewportExtEx(W(1), W(0), null); break;
                case 0x0213: gdi.LineTo(W(1), W(0)); break;
                case 0x0214: gdi.MoveToEx(W(1), W(0), null); break;
                case 0x041B: gdi.Rectangle(W(3), W(2), W(1), W(0)); break;
                case 0x0418: gdi.Ellipse(W(3), W(2), W(1), W(0)); break;
                case 0x061C: gdi.RoundRect(W(5), W(4), W(3), W(2), W(1), W(0)); break;
                case 0x0817: gdi.Arc(W(7), W(6), W(5), W(4), W(3), W(2), W(1), W(0)); break;
                case 0x081A: gdi.Pie(W(7), W(6), W(5), W(4), W(3), W(2), W(1), W(0)); break;
                case 0x0830: gdi.Chord(W(7), W(6), W(5), W(4), W(3), W(2), W(1), W(0)); break;
                // The first word is the point count and the points follow; Pts clamps the count to
                // the record's end.
                case 0x0324: gdi.Polygon(Pts(b, a + 2, W(0), size + p)); break;
                case 0x0325: gdi.Polyline(Pts(b, a + 2, W(0), size + p)); break;
                case 0x0538:
                {
                    // The polygon count, then one count per polygon, then all the points; q moves
                    // past each polygon's points in turn.
                    int n = W(0), q = a + 2 + n * 2;
                    var polys = new WmfPoint[Math.Max(0, n)][];
                    for (int i = 0; i < n; i++) { polys[i] = Pts(b, q, W(1 + i), size + p); q += polys[i].Length * 4; }
                    gdi.PolyPolygon(polys);
                    break;
                }
                case 0x001E: gdi.SaveDC(); break;
                case 0x0127: gdi.RestoreDC(W(0)); break;
                // Out-of-range handles and empty slots are ignored.
                case 0x012D: if (W(0) >= 0 && W(0) < objs.Count && objs[W(0)] is { } o) gdi.SelectObject(o); break;
                case 0x01F0: if (W(0) >= 0 && W(0) < objs.Count && objs[W(0)] is { } d) { gdi.DeleteObject(d); objs[W(0)] = null; } break;
                case 0x02FA: Slot(gdi.CreatePenIndirect((ushort)W(0), W(1), I(b, a + 6))); break;
                case 0x02FC: Slot(gdi.CreateBrushIndirect((ushort)W(0), I(b, a + 2), W(3))); break;
                case 0x02FB:
                {
                    var face = b.AsSpan(a + 18, (int)Math.Min(32, p + size - a - 18)).ToArray();
                    int nul = Array.IndexOf(face, (byte)0);
                    Slot(gdi.CreateFontIndirect(W(0), W(1), W(2), W(3), W(4), b[a + 10] != 0, b[a + 11] != 0,
                        b[a + 12] != 0, b[a + 13], b[a + 14], b[a + 15], b[a + 16], b[a + 17], nul < 0 ? face : face[..nul]));
                    break;
                }
                // Palettes, pattern brushes and regions take an object slot too.
                case 0x00F7 or 0x01F9 or 0x0142 or 0x06FF: Slot(new Placeholder()); break;
                case 0x0521:
                {
                    // The byte count, the text padded to an even length, then y and x; 5 bytes of
                    // text put y at a + 8.
                    int n = W(0), q = a + 2 + (n + 1) / 2 * 2;
                    if (q + 4 <= p + size) gdi.ExtTextOut(S(b, q + 2), S(b, q), 0, null, Text(b, a + 2, n), null);
                    break;
                }
                case 0x0A32:
                {
                    // y, x, byte count and options come first; when bit 2 or bit 4 of the options
                    // is set, an 8-byte rectangle before the text is skipped.
                    int n = W(2), opt = W(3), q = a + 8 + ((opt & 6) != 0 ? 8 : 0);
                    if (q + n <= p + size) gdi.ExtTextOut(W(1), W(0), opt, null, Text(b, q, n), null);
                    break;
                }
            }
            // Moves on by the record's whole size, whether or not its function was handled.
            p += (int)size;
        }
        gdi.Footer();
    }

    /// <summary>
    /// Kept in handle slots so that later handle numbers line up with the file's numbering.
    /// </summary>
    sealed class Placeholder : IGdiObject { }

    static short S(byte[] b, int o) => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(o));
    static int I(byte[] b, int o) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o));

    static WmfPoint[] Pts(byte[] b, int o, int n, long end)
    {
        // Limits the count to the whole 4-byte points between o and end; a negative count gives no
        // points.
        n = (int)Math.Clamp(n, 0, Math.Max(0, (end - o) / 4));
        var pts = new WmfPoint[n];
        for (int i = 0; i < n; i++) pts[i] = new WmfPoint(S(b, o + i * 4), S(b, o + i * 4 + 2));
        return pts;
    }

    // ANSI text goes on as UTF-8, the form EmfParser hands wide text in.
    static byte[] Text(byte[] b, int o, int n) => Encoding.UTF8.GetBytes(Encoding.Latin1.GetString(b, o, Math.Max(0, n)));
}
