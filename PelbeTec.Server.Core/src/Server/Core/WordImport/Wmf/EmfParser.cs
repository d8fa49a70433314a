/*
 * Walks an EMF byte stream record by record and replays each record as calls on an IGdi sink,
 * passing point and rectangle coordinates through the current world transform before they reach
 * the sink. All walking state lives in locals of Parse: the table of created objects keyed by the
 * index each create record supplies, a per-call cache of stock objects, a font-index-to-charset
 * map, a stack of saved transforms and the current transform. The point, polygon and rectangle
 * readers apply the transform through TPt, and the pen and font builders scale widths and heights
 * by the lengths of the matrix rows. The little-endian readers at the bottom return 0 for an I32
 * or U8 read past the payload, while the count-checked point readers throw EmfParseException when
 * a declared count overruns its record. Window and viewport records and most mode setters reach
 * the sink untransformed.
 */
namespace PelbeTec.Server.Core.WordImport.Wmf;

/// <summary>Raised when an EMF is malformed or declares an absurd geometry size.</summary>
internal sealed class EmfParseException : Exception
{ public EmfParseException(string m) : base(m) { } }

/// <summary>
/// Pure EMF-record-stream walker → <see cref="IGdi"/> script (port of the FormatImport EmfParser).
/// Maintains the GDI object table and the world transform; emits device coordinates.
/// </summary>
internal sealed class EmfParser
{
    // ---- record type constants ----
    const int EMR_HEADER = 1, EMR_POLYBEZIER = 2, EMR_POLYGON = 3, EMR_POLYLINE = 4, EMR_POLYBEZIERTO = 5,
        EMR_POLYLINETO = 6, EMR_POLYPOLYLINE = 7, EMR_POLYPOLYGON = 8, EMR_SETWINDOWEXTEX = 9,
        EMR_SETWINDOWORGEX = 10, EMR_SETVIEWPORTEXTEX = 11, EMR_SETVIEWPORTORGEX = 12, EMR_EOF = 14,
        EMR_SETPIXELV = 15, EMR_SETMAPMODE = 17, EMR_SETBKMODE = 18, EMR_SETPOLYFILLMODE = 19, EMR_SETROP2 = 20,
        EMR_SETTEXTALIGN = 22, EMR_SETTEXTCOLOR = 24, EMR_SETBKCOLOR = 25, EMR_MOVETOEX = 27,
        EMR_SCALEVIEWPORTEXTEX = 31, EMR_SCALEWINDOWEXTEX = 32, EMR_SAVEDC = 33, EMR_RESTOREDC = 34,
        EMR_SETWORLDTRANSFORM = 35, EMR_MODIFYWORLDTRANSFORM = 36, EMR_SELECTOBJECT = 37,
        EMR_CREATEPEN = 38, EMR_CREATEBRUSHINDIRECT = 39, EMR_DELETEOBJECT = 40, EMR_ELLIPSE = 42,
        EMR_RECTANGLE = 43, EMR_ROUNDRECT = 44, EMR_ARC = 45, EMR_CHORD = 46, EMR_PIE = 47, EMR_LINETO = 54,
        EMR_ARCTO = 55, EMR_POLYDRAW = 56, EMR_SETMITERLIMIT = 58, EMR_BEGINPATH = 59, EMR_ENDPATH = 60,
        EMR_CLOSEFIGURE = 61, EMR_FILLPATH = 62, EMR_STROKEANDFILLPATH = 63, EMR_STROKEPATH = 64,
        EMR_ABORTPATH = 68, EMR_EXTCREATEPEN = 95, EMR_EXTCREATEFONTINDIRECTW = 82, EMR_EXTTEXTOUTA = 83,
        EMR_EXTTEXTOUTW = 84, EMR_POLYBEZIER16 = 85, EMR_POLYGON16 = 86, EMR_POLYLINE16 = 87,
        EMR_POLYBEZIERTO16 = 88, EMR_POLYLINETO16 = 89, EMR_POLYPOLYLINE16 = 90, EMR_POLYPOLYGON16 = 91,
        EMR_POLYDRAW16 = 92;

    /// <summary>
    /// Mode values carried in EMR_MODIFYWORLDTRANSFORM; ModifyXform leaves the transform unchanged
    /// for any other value.
    /// </summary>
    const int MWT_IDENTITY = 1, MWT_LEFTMULTIPLY = 2, MWT_RIGHTMULTIPLY = 3;
    /// <summary>
    /// Point-type bytes for PolyDraw records: CLOSEFIGURE is a flag bit added to one of the other
    /// types, and MOVETO (0x06) contains the LINETO bit, so ReadPolyDraw strips the flag and then
    /// compares by equality rather than testing bits.
    /// </summary>
    const int PT_CLOSEFIGURE = 0x01, PT_LINETO = 0x02, PT_BEZIERTO = 0x04, PT_MOVETO = 0x06;

    /// <summary>
    /// Stock object handles have the high bit set, so they cannot collide with the ordinary indexes
    /// stored in the object table; unchecked is needed because the values exceed int.MaxValue.
    /// </summary>
    static readonly int STOCK_WHITE_BRUSH = unchecked((int)0x80000000),
        STOCK_LTGRAY_BRUSH = unchecked((int)0x80000001),
        STOCK_GRAY_BRUSH = unchecked((int)0x80000002),
        STOCK_DKGRAY_BRUSH = unchecked((int)0x80000003),
        STOCK_BLACK_BRUSH = unchecked((int)0x80000004),
        STOCK_NULL_BRUSH = unchecked((int)0x80000005),
        STOCK_WHITE_PEN = unchecked((int)0x80000006),
        STOCK_BLACK_PEN = unchecked((int)0x80000007),
        STOCK_NULL_PEN = unchecked((int)0x80000008);

    /// <summary>
    /// CreatePen tests PS_TYPE_MASK for geometric pens and ORs in PS_DEVICE_WIDTH to mark widths
    /// the sink should treat as device units.
    /// </summary>
    const int PS_TYPE_MASK = 0x000F0000, PS_GEOMETRIC = 0x00010000, PS_DEVICE_WIDTH = 0x40000000;
    // ---- walker ----

    /// <summary>Walks the EMF record stream, translating each record into <see cref="IGdi"/> calls.</summary>
    public void Parse(byte[] b, IGdi gdi)
    {
        // Byte offset of the next record header; it advances by each record's declared size.
        int off = 0;
        // Keyed by the index chosen in the file's create record; a later create with the same
        // index replaces the entry without calling DeleteObject on the old one.
        var objs = new Dictionary<int, IGdiObject>();
        var stock = new Dictionary<int, IGdiObject>();         // cache for stock objects
        // The charset is captured when the font is created, because text records only know the
        // currently selected object id.
        var fonts = new Dictionary<int, int>();                // objectId → lfCharSet
        var saved = new Stack<double[]>();                     // EMR_SAVEDC stack
        var tr = Identity();                                   // current world transform
        // Stays 0 until a font with a recorded charset is selected; selecting a pen or brush does
        // not change it.
        int curCharset = 0;
        bool headerSeen = false;

        // Eight bytes are needed to read a record's type and size.
        while (off + 8 <= b.Length)
        {
            int type = (int)U32(b, off), size = (int)U32(b, off + 4);
            // A size below 8 would stop off from advancing and loop forever; a record running past
            // the buffer ends the walk quietly, keeping whatever was already emitted.
            if (size < 8 || off + size > b.Length) break;
            // d holds only the payload after type and size, so every reader offset below is
            // relative to the record's ninth byte; e.g. a record at off 100 with size 28 gives a
            // 20-byte d copied from 108, and the next record starts at 128.
            var d = new byte[size - 8];
            Array.Copy(b, off + 8, d, 0, size - 8);
            off += size;

            switch (type)
            {
                case EMR_HEADER:
                    // Header is sent before ReadHeader so the sink sees the start of the picture
                    // before the bounds and window setup.
                    gdi.Header();
                    headerSeen = true;
                    ReadHeader(d, gdi);
                    break;
                case EMR_POLYBEZIER:
                    gdi.PolyBezier(Pts32(d, tr));
                    break;
                case EMR_POLYBEZIERTO:
                    gdi.PolyBezierTo(Pts32(d, tr));
                    break;
                case EMR_POLYGON:
                    gdi.Polygon(Pts32(d, tr));
                    break;
                case EMR_POLYLINE:
                // Both the plain and the "to" variant are sent as a standalone Polyline.
                case EMR_POLYLINETO:
                    gdi.Polyline(Pts32(d, tr));
                    break;
                case EMR_POLYPOLYLINE:
                    // Each sub-list becomes its own Polyline call, whereas PolyPolygon hands every
                    // ring to the sink in a single call.
                    foreach (var pl in PolyPts32(d, tr))
                        gdi.Polyline(pl);
                    break;
                case EMR_POLYPOLYGON:
                    gdi.PolyPolygon(PolyPts32(d, tr));
                    break;
                case EMR_POLYGON16:
                    gdi.Polygon(Pts16(d, tr));
                    break;
                case EMR_POLYLINE16:
                case EMR_POLYLINETO16:
                    gdi.Polyline(Pts16(d, tr));
                    break;
                case EMR_POLYBEZIER16:
                    gdi.PolyBezier(Pts16(d, tr));
                    break;
                case EMR_POLYBEZIERTO16:
                    gdi.PolyBezierTo(Pts16(d, tr));
                    break;
                case EMR_POLYPOLYLINE16:
                    foreach (var pl in PolyPts16(d, tr))
                        gdi.Polyline(pl);
                    break;
                case EMR_POLYPOLYGON16:
                    gdi.PolyPolygon(PolyPts16(d, tr));
                    break;
                case EMR_POLYDRAW: ReadPolyDraw(d, tr, gdi, false); break;
                case EMR_POLYDRAW16: ReadPolyDraw(d, tr, gdi, true); break;

                // viewport / window — not affected by transform; update gdi directly
                case EMR_SETWINDOWEXTEX:
                    // Extents and origins are passed raw; the world transform is not applied to
                    // them.
                    gdi.SetWindowExtEx(I32(d, 0), I32(d, 4), null);
                    break;
                case EMR_SETWINDOWORGEX:
                    gdi.SetWindowOrgEx(I32(d, 0), I32(d, 4), null);
                    break;
                case EMR_SETVIEWPORTEXTEX:
                    gdi.SetViewportExtEx(I32(d, 0), I32(d, 4), null);
                    break;
                case EMR_SETVIEWPORTORGEX:
                    gdi.SetViewportOrgEx(I32(d, 0), I32(d, 4), null);
                    break;
                case EMR_SCALEVIEWPORTEXTEX:
                    gdi.ScaleViewportExtEx(I32(d, 0), I32(d, 4), I32(d, 8), I32(d, 12), null);
                    break;
                case EMR_SCALEWINDOWEXTEX:
                    gdi.ScaleWindowExtEx(I32(d, 0), I32(d, 4), I32(d, 8), I32(d, 12), null);
                    break;

                // pixel
                case EMR_SETPIXELV:
                    {
                        // The point is transformed while the color at offset 8 is passed
                        // unchanged.
                        var pt = TPt(tr, I32(d, 0), I32(d, 4));
                        gdi.SetPixel(pt.X, pt.Y, I32(d, 8));
                        break;
                    }

                // state that is NOT affected by world transform
                case EMR_SETMAPMODE: gdi.SetMapMode(I32(d, 0)); break;
                // Mode and color values go through as raw integers with no validation.
                case EMR_SETBKMODE: gdi.SetBkMode(I32(d, 0)); break;
                case EMR_SETPOLYFILLMODE: gdi.SetPolyFillMode(I32(d, 0)); break;
                case EMR_SETROP2: gdi.SetRop2(I32(d, 0)); break;
                case EMR_SETTEXTALIGN: gdi.SetTextAlign(I32(d, 0)); break;
                case EMR_SETTEXTCOLOR: gdi.SetTextColor(I32(d, 0)); break;
                case EMR_SETBKCOLOR: gdi.SetBkColor(I32(d, 0)); break;

                // position / lines — affected by transform
                case EMR_MOVETOEX:
                    {
                        // The current position is stored by the sink in device coordinates,
                        // matching the transformed points of later line records.
                        var pt = TPt(tr, I32(d, 0), I32(d, 4));
                        gdi.MoveToEx(pt.X, pt.Y, null);
                        break;
                    }
                case EMR_LINETO:
                    {
                        var pt = TPt(tr, I32(d, 0), I32(d, 4));
                        gdi.LineTo(pt.X, pt.Y);
                        break;
                    }

                // shape records — rect/point transformed
                case EMR_ELLIPSE:
                    {
                        // TRect returns the bounding box of the four transformed corners, so under
                        // rotation the ellipse is drawn in the axis-aligned box that encloses the
                        // rotated rectangle.
                        var rect = TRect(tr, d, 0);
                        gdi.Ellipse(rect[0], rect[1], rect[2], rect[3]);
                        break;
                    }
                case EMR_RECTANGLE:
                    {
                        var rect = TRect(tr, d, 0);
                        gdi.Rectangle(rect[0], rect[1], rect[2], rect[3]);
                        break;
                    }
                case EMR_ROUNDRECT:
                    {
                        var rect = TRect(tr, d, 0);
                        // Only the bounding rectangle is transformed; the corner width and height
                        // at offsets 16 and 20 are passed in file units.
                        gdi.RoundRect(rect[0], rect[1], rect[2], rect[3], I32(d, 16), I32(d, 20));
                        break;
                    }
                case EMR_ARC:
                    {
                        var rect = TRect(tr, d, 0);
                        // Start and end radial points are transformed one by one, after the
                        // 16-byte rectangle.
                        var a = TPt(tr, I32(d, 16), I32(d, 20));
                        var e = TPt(tr, I32(d, 24), I32(d, 28));
                        gdi.Arc(rect[0], rect[1], rect[2], rect[3], a.X, a.Y, e.X, e.Y);
                        break;
                    }
                case EMR_ARCTO:
                    {
                        var rect = TRect(tr, d, 0);
                        var a = TPt(tr, I32(d, 16), I32(d, 20));
                        var e = TPt(tr, I32(d, 24), I32(d, 28));
                        gdi.ArcTo(rect[0], rect[1], rect[2], rect[3], a.X, a.Y, e.X, e.Y);
                        break;
                    }
                case EMR_CHORD:
                    {
                        var rect = TRect(tr, d, 0);
                        var a = TPt(tr, I32(d, 16), I32(d, 20));
                        var e = TPt(tr, I32(d, 24), I32(d, 28));
                        gdi.Chord(rect[0], rect[1], rect[2], rect[3], a.X, a.Y, e.X, e.Y);
                        break;
                    }
                case EMR_PIE:
                    {
                        var rect = TRect(tr, d, 0);
                        var a = TPt(tr, I32(d, 16), I32(d, 20));
                        var e = TPt(tr, I32(d, 24), I32(d, 28));
                        gdi.Pie(rect[0], rect[1], rect[2], rect[3], a.X, a.Y, e.X, e.Y);
                        break;
                    }

                // --- world transform state ---
                // SAVEDC must push the transform immediately.
                case EMR_SAVEDC:
                    // A clone is pushed so the saved entry is independent of the array later held
                    // in tr; the sink's own SaveDC carries no world transform, so the parser has
                    // to keep it itself.
                    saved.Push(Copy(tr));
                    gdi.SaveDC();
                    break;
                case EMR_RESTOREDC:
                    // relative negative counts supported; -1 is the common case
                    {
                        // For -1 one entry is popped; for e.g. -3 with at least three entries, k
                        // runs -1, -2, -3 and pops three times. With fewer entries than requested,
                        // or a positive value, tr stays as it is.
                        int relative = I32(d, 0);
                        if (relative == -1 && saved.Count > 0)
                            tr = saved.Pop();
                        else if (relative < -1 && saved.Count >= -relative)
                        {
                            for (int k = -1; k >= relative && saved.Count > 0; k--)
                                tr = saved.Pop();
                        }
                        else if (relative == 0)
                        {
                            // absolute restore to level 1 — best-effort: reset accumulation stack
                            tr = Identity();
                            // Level 0 resets to identity and discards every saved transform.
                            saved.Clear();
                        }
                        // The sink always receives the raw value, whichever branch the parser took
                        // for its own stack.
                        gdi.RestoreDC(relative);
                        break;
                    }
                case EMR_SETWORLDTRANSFORM:
                    // applies regardless of mode — sets absolute transform
                    tr = ReadXform(d, 0);
                    break;
                case EMR_MODIFYWORLDTRANSFORM:
                    // The combine mode follows the 24-byte XFORM at offset 24.
                    tr = ModifyXform(tr, ReadXform(d, 0), I32(d, 24));
                    break;

                // object management
                case EMR_SELECTOBJECT:
                    {
                        // The id may be a stock handle, which GetObject builds on first use.
                        var id = I32(d, 0);
                        var obj = GetObject(gdi, objs, stock, id);
                        // An unknown id yields null, and then nothing is selected.
                        if (obj != null) gdi.SelectObject(obj);
                        // The charset changes only when the id belongs to a known font.
                        if (fonts.TryGetValue(id, out var cs)) curCharset = cs;
                        break;
                    }
                case EMR_CREATEPEN:
                    // Reads index, style, width at 8 and color at 16; the four bytes at 12 are not
                    // read.
                    objs[I32(d, 0)] = CreatePen(gdi, I32(d, 4), I32(d, 8), I32(d, 16), tr);
                    break;
                case EMR_EXTCREATEPEN:
                    // Style, width and color are read at offsets 20, 24 and 32; the bitmap-related
                    // fields of this record are not read.
                    objs[I32(d, 0)] = CreatePen(gdi, I32(d, 20), I32(d, 24), I32(d, 32), tr);
                    break;
                case EMR_CREATEBRUSHINDIRECT:
                    // Style, color and hatch are passed raw; brushes are not affected by the
                    // transform.
                    objs[I32(d, 0)] = gdi.CreateBrushIndirect(I32(d, 4), I32(d, 8), I32(d, 12));
                    break;
                case EMR_EXTCREATEFONTINDIRECTW:
                    {
                        int idx = I32(d, 0);
                        // Byte 27 is the LOGFONT charset, remembered for later text records.
                        int cs = U8(d, 27);
                        fonts[idx] = cs;
                        // Height and width are scaled by the transform; escapement, orientation
                        // and weight are passed unscaled.
                        int h = FontH(I32(d, 4), tr);
                        int w = FontW(I32(d, 8), tr);
                        // Bytes 24 to 26 become the italic, underline and strike-out flags; bytes
                        // 28 to 31 are passed through as read.
                        objs[idx] = gdi.CreateFontIndirect(h, w, I32(d, 12), I32(d, 16), I32(d, 20),
                                U8(d, 24) != 0, U8(d, 25) != 0, U8(d, 26) != 0, cs, U8(d, 28), U8(d, 29), U8(d, 30), U8(d, 31),
                                Utf16FaceBytes(d, 32, 32));
                        break;
                    }

                case EMR_DELETEOBJECT:
                    {
                        int id = I32(d, 0);
                        // Stock objects live in the separate cache, never in objs, so deleting a
                        // stock handle removes nothing and the cached object stays usable.
                        if (objs.Remove(id, out var old))
                            gdi.DeleteObject(old);
                        fonts.Remove(id);
                        break;
                    }

                // text
                case EMR_EXTTEXTOUTA:
                    // The text structure begins after the 28-byte prefix, whose fields are not
                    // read here.
                    ReadEmrText(d, 28, tr, gdi, false, curCharset);
                    break;
                case EMR_EXTTEXTOUTW:
                    ReadEmrText(d, 28, tr, gdi, true, curCharset);
                    break;

                // path bracket
                case EMR_BEGINPATH:
                    gdi.BeginPath();
                    break;
                case EMR_ENDPATH:
                    gdi.EndPath();
                    break;
                case EMR_CLOSEFIGURE:
                    gdi.CloseFigure();
                    break;
                case EMR_FILLPATH:
                    gdi.FillPath();
                    break;
                case EMR_STROKEPATH:
                    gdi.StrokePath();
                    break;
                case EMR_STROKEANDFILLPATH:
                    gdi.StrokeAndFillPath();
                    break;
                case EMR_ABORTPATH:
                    gdi.AbortPath();
                    break;

                // misc ignored: SETMITERLIMIT, GRADIENTFILL components we don't use, etc.
                case EMR_EOF:
                    // EOF ends the walk at once and ignores any bytes after it; the footer is sent
                    // here even if no header was seen.
                    gdi.Footer();
                    return;
            }
        }
        // Reached only when the stream ends without an EOF record; a footer is sent only if a
        // header was seen, so a headerless stream gets none.
        if (headerSeen) gdi.Footer();
    }

    // ---- record readers ----

    /// <summary>EMF header: maps the bounds rectangle onto the window extent.</summary>
    static void ReadHeader(byte[] d, IGdi gdi)
    {
        // A payload shorter than the four bounds fields leaves the sink without header geometry.
        if (d.Length < 16) return;
        int left = I32(d, 0), top = I32(d, 4), right = I32(d, 8), bottom = I32(d, 12);
        // E.g. bounds (10,20)-(110,70) give a window origin of 0,0 and an extent of 100×50; a
        // zero-width or zero-height frame skips all three calls.
        int frameW = right - left, frameH = bottom - top;
        if (frameW != 0 && frameH != 0)
        {
            gdi.EmfHeader(left, top, right, bottom);
            gdi.SetWindowOrgEx(0, 0, null);
            gdi.SetWindowExtEx(frameW, frameH, null);
        }
    }

    /// <summary>
    /// Looks up created objects first, then the stock cache, and only then builds a stock object,
    /// so each stock handle is created at most once per Parse call.
    /// </summary>
    IGdiObject? GetObject(IGdi gdi, Dictionary<int, IGdiObject> obj, Dictionary<int, IGdiObject> stock, int id)
    {
        if (obj.TryGetValue(id, out var o)) return o;
        if (stock.TryGetValue(id, out var so)) return so;
        var stocked = StockObject(gdi, id);
        if (stocked != null) stock[id] = stocked;
        return stocked;
    }

    static IGdiObject? StockObject(IGdi gdi, int id)
    {
        // Colors are COLORREF values; brush style 0 is solid and 1 is null, as noted inline.
        if (id == STOCK_WHITE_BRUSH) return gdi.CreateBrushIndirect(0 /* BS_SOLID */, 0xFFFFFF, 0);
        if (id == STOCK_LTGRAY_BRUSH) return gdi.CreateBrushIndirect(0, 0xC0C0C0, 0);
        if (id == STOCK_GRAY_BRUSH) return gdi.CreateBrushIndirect(0, 0x808080, 0);
        if (id == STOCK_DKGRAY_BRUSH) return gdi.CreateBrushIndirect(0, 0x404040, 0);
        if (id == STOCK_BLACK_BRUSH) return gdi.CreateBrushIndirect(0, 0x000000, 0);
        if (id == STOCK_NULL_BRUSH) return gdi.CreateBrushIndirect(1 /* BS_NULL */, 0, 0);
        if (id == STOCK_WHITE_PEN) return gdi.CreatePenIndirect(0, 1, 0xFFFFFF);
        if (id == STOCK_BLACK_PEN) return gdi.CreatePenIndirect(0, 1, 0x000000);
        if (id == STOCK_NULL_PEN) return gdi.CreatePenIndirect(5 /* PS_NULL */, 1, 0);
        return null;
    }

    /// <summary>Build a pen, scaling geometry widths by the transform (stroke visibility from reflow scale).</summary>
    static IGdiPen CreatePen(IGdi gdi, int style, int width, int color, double[] tr)
    {
        // Geometric pens keep their style only under the identity transform; in every other case,
        // including every cosmetic pen, PS_DEVICE_WIDTH is added.
        int s = (style & PS_TYPE_MASK) is var mask && mask == PS_GEOMETRIC
            ? (IsIdentity(tr) ? style : style | PS_DEVICE_WIDTH) : style | PS_DEVICE_WIDTH;
        // Abs accepts negative widths from the file.
        int w = Math.Abs(width);
        // PS_GEOMETRIC widths are world units that the transform must scale (e.g. inverted Y).
        if ((style & PS_TYPE_MASK) == PS_GEOMETRIC && !IsIdentity(tr))
            w = (int)Math.Max(1, Math.Round(w * Math.Sqrt(tr[0] * tr[0] + tr[1] * tr[1])));
        return gdi.CreatePenIndirect(s, w, color);
    }

    /// <summary>
    /// Font heights are ALWAYS in device units, so they are scaled via the transform’s device Y (not world Y — that overshoots after Y-invert/rotation).
    /// </summary>
    static int FontH(int h, double[] tr)
    {
        // A zero height is passed through unchanged, as is any height under identity.
        if (h == 0 || IsIdentity(tr)) return h;
        // The scale is the length of the second matrix row, with the first row as a fallback when
        // that row is all zero.
        double sy = Math.Sqrt(tr[2] * tr[2] + tr[3] * tr[3]);
        if (sy == 0) sy = Math.Sqrt(tr[0] * tr[0] + tr[1] * tr[1]);
        // The sign is kept, so e.g. h = -12 with tr {1,0,0,-2,…} gives sy = 2 and a result of -24.
        return (int)Math.Round(Math.Abs(h) * sy) * Math.Sign(h == 0 ? 1 : h);
    }

    static int FontW(int w, double[] tr)
    {
        if (w == 0 || IsIdentity(tr)) return w;
        // sx mixes sx with the skew when rotated; use device-orthogonal length
        double sx = Math.Sqrt(tr[0] * tr[0] + tr[1] * tr[1]);
        if (sx == 0) sx = Math.Sqrt(tr[2] * tr[2] + tr[3] * tr[3]);
        return (int)Math.Round(Math.Abs(w) * sx) * Math.Sign(w == 0 ? 1 : w);
    }

    static void ReadEmrText(byte[] data, int textOffset, double[] tr, IGdi gdi, bool unicode, int charset)
    {
        // 40 bytes cover the EMRTEXT fields: reference point, character count, string offset,
        // options, clip rectangle and spacing offset.
        if (textOffset + 40 > data.Length) return;
        var pt = TPt(tr, I32(data, textOffset), I32(data, textOffset + 4));
        // The string offset counts from the start of the record, including the 8 header bytes
        // stripped from data, hence the -8.
        int n = I32(data, textOffset + 8), off = I32(data, textOffset + 12) - 8, opt = I32(data, textOffset + 16);
        // Empty text and offsets that point into the stripped header are dropped without a call.
        if (n <= 0 || off < 0) return;

        byte[] bytes;
        if (unicode)
        {
            // UTF-16LE
            if (off + n * 2L > data.Length) return;
            string s = System.Text.Encoding.Unicode.GetString(data, off, n * 2);
            // Wide text is re-encoded as UTF-8, while ANSI text bytes are passed as they stand;
            // the rectangle and spacing arguments are sent as null.
            bytes = System.Text.Encoding.UTF8.GetBytes(s);
        }
        else
        {
            if ((long)off + n > data.Length) return;
            bytes = new byte[n];
            Array.Copy(data, off, bytes, 0, n);
        }
        gdi.ExtTextOut(pt.X, pt.Y, opt, null, bytes, null);
    }

    static void ReadPolyDraw(byte[] data, double[] tr, IGdi gdi, bool shortPts)
    {
        // Layout: a 16-byte bounds, the count at 16, then the points from 20, followed by one type
        // byte per point; the check covers 5 or 9 bytes per point, including the type byte.
        int n = I32(data, 16), p = 20;
        if (n <= 0 || p + (long)n * (shortPts ? 5 : 9) > data.Length) return;
        // Start of the type-byte array that follows all the points.
        int end = p + n * (shortPts ? 4 : 8);
        bool sawFigure = false;
        for (int i = 0; i < n; i++)
        {
            var pt = shortPts ? TPt(tr, I16(data, p), I16(data, p + 2)) : TPt(tr, I32(data, p), I32(data, p + 4));
            // ft keeps the close flag, and f is the type with that flag removed.
            int ft = U8(data, end + i), f = ft & ~PT_CLOSEFIGURE;
            if (f == PT_MOVETO)
            {
                // A MOVETO always starts a new figure, so separate figures stay unconnected.
                gdi.MoveToEx(pt.X, pt.Y, null);
                sawFigure = true;
            }
            else if (f == PT_LINETO)
            {
                gdi.LineTo(pt.X, pt.Y);
            }
            else if (f == PT_BEZIERTO)
            {
                // A Bezier needs this point plus two more; with fewer left, the point is drawn as
                // a line instead.
                if (i + 2 < n)
                {
                    var c1 = pt;
                    var c2 = shortPts ? TPt(tr, I16(data, p + 4), I16(data, p + 6)) : TPt(tr, I32(data, p + 8), I32(data, p + 12));
                    // Advancing i by 2 and p by two points here, plus the loop's own step,
                    // consumes the triplet, e.g. a Bezier at i = 1 uses points 1–3 and the loop
                    // resumes at i = 4. ft is re-read from the last point, so its close flag
                    // decides CloseFigure.
                    i += 2; p += shortPts ? 8 : 16; ft = U8(data, end + i);
                    var end2 = shortPts ? TPt(tr, I16(data, p), I16(data, p + 2)) : TPt(tr, I32(data, p), I32(data, p + 4));
                    gdi.PolyBezierTo(new[] { c1, c2, end2 });
                }
                else
                {
                    gdi.LineTo(pt.X, pt.Y);
                }
            }
            // A figure is closed only once a MOVETO has been seen in this record.
            if ((ft & PT_CLOSEFIGURE) != 0 && sawFigure) gdi.CloseFigure();
            p += shortPts ? 4 : 8;
        }
    }

    /// <summary>Validates a declared element count against the bytes left in the record.</summary>
    static int CheckedCount(int n, int start, int stride, int length)
    {
        // The product is taken in long to avoid overflow, and a negative or oversized count throws
        // instead of yielding a truncated point list.
        if (n < 0 || start + (long)n * stride > length)
            throw new EmfParseException($"EMF record declares {n} elements beyond its data.");
        return n;
    }

    static WmfPoint[] Pts16(byte[] d, double[] tr)
    {
        // The count at 16 follows the 16-byte bounds; each 16-bit point takes 4 bytes from offset
        // 20.
        int n = CheckedCount(I32(d, 16), 20, 4, d.Length); var o = new WmfPoint[n];
        int p = 20;
        for (int i = 0; i < n; i++, p += 4) o[i] = TPt(tr, I16(d, p), I16(d, p + 2));
        return o;
    }

    static WmfPoint[] Pts32(byte[] d, double[] tr)
    {
        int n = CheckedCount(I32(d, 16), 20, 8, d.Length); var o = new WmfPoint[n];
        int p = 20;
        for (int i = 0; i < n; i++, p += 8) o[i] = TPt(tr, I32(d, p), I32(d, p + 4));
        return o;
    }

    static WmfPoint[][] PolyPts16(byte[] d, double[] tr)
    {
        // The polygon count is at 16 and the per-polygon counts start at 24; the four bytes at 20
        // are not read.
        int n = CheckedCount(I32(d, 16), 24, 4, d.Length);
        var counts = new int[n];
        int p = 24;
        for (int i = 0; i < n; i++, p += 4) counts[i] = I32(d, p);
        var res = new WmfPoint[n][];
        for (int i = 0; i < n; i++)
        {
            // Each sub-count is checked against the bytes remaining from the current p, so an
            // overrun in any ring throws.
            res[i] = new WmfPoint[CheckedCount(counts[i], p, 4, d.Length)];
            for (int j = 0; j < counts[i]; j++, p += 4)
                res[i][j] = TPt(tr, I16(d, p), I16(d, p + 2));
        }
        return res;
    }

    static WmfPoint[][] PolyPts32(byte[] d, double[] tr)
    {
        int n = CheckedCount(I32(d, 16), 24, 4, d.Length);
        var counts = new int[n];
        int p = 24;
        for (int i = 0; i < n; i++, p += 4) counts[i] = I32(d, p);
        var res = new WmfPoint[n][];
        for (int i = 0; i < n; i++)
        {
            res[i] = new WmfPoint[CheckedCount(counts[i], p, 8, d.Length)];
            for (int j = 0; j < counts[i]; j++, p += 8)
                res[i][j] = TPt(tr, I32(d, p), I32(d, p + 4));
        }
        return res;
    }

    // ---- transform helpers ----

    /// <summary>3x3 matrix stored as {M11,M12,M21,M22,Dx,Dy} with row-vector convention [x,y,1].</summary>
    static WmfPoint TPt(double[] t, int x, int y)
        => new WmfPoint((int)Math.Round(t[0] * x + t[2] * y + t[4]),
                         (int)Math.Round(t[1] * x + t[3] * y + t[5]));

    /// <summary>Transform an axis-aligned rect by sending its 4 corners and taking the device bounds.</summary>
    static int[] TRect(double[] t, byte[] d, int o)
    {
        // The rectangle is read as left, top, right and bottom and is not normalised, because min
        // and max over the corners order it anyway.
        int left = I32(d, o), top = I32(d, o + 4), right = I32(d, o + 8), bottom = I32(d, o + 12);
        var p1 = TPt(t, left, top); var p2 = TPt(t, right, top);
        var p3 = TPt(t, right, bottom); var p4 = TPt(t, left, bottom);
        return new[]
        {
            Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X)),
            Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y)),
            Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X)),
            Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y)),
        };
    }

    /// <summary>Identity matrix.</summary>
    static double[] Identity()
        => new double[] { 1, 0, 0, 1, 0, 0 };

    /// <summary>
    /// Gives the saved stack an array that is independent of the current transform.
    /// </summary>
    static double[] Copy(double[] t)
        => (double[])t.Clone();

    /// <summary>
    /// A null transform counts as identity.
    /// </summary>
    static bool IsIdentity(double[]? t)
        => t == null || (t[0] == 1 && t[1] == 0 && t[2] == 0 && t[3] == 1 && t[4] == 0 && t[5] == 0);

    /// <summary>Read the 24-byte XFORM {M11,M12,M21,M22,Dx,Dy} at offset o.</summary>
    static double[] ReadXform(byte[] d, int o)
        => new double[] { F32(d, o), F32(d, o + 4), F32(d, o + 8), F32(d, o + 12), F32(d, o + 16), F32(d, o + 20) };

    /// <summary>
    /// E.g. LEFTMULTIPLY with next as a scale by 2 and cur as a translation by (10,0) maps (1,1) to
    /// (12,2): next is applied first, then cur.
    /// </summary>
    static double[] ModifyXform(double[] cur, double[] next, int mode)
    {
        return mode switch
        {
            MWT_IDENTITY => Identity(),
            MWT_LEFTMULTIPLY => Mul(cur, next),  // new = next · cur
            MWT_RIGHTMULTIPLY => Mul(next, cur), // new = cur · next
            _ => cur,
        };
    }

    /// <summary>Compose two 3x3 row-vector matrices.</summary>
    static double[] Mul(double[] a, double[] r)
    {
        // The result maps a point through r first and then through a; the translation terms apply
        // a's linear part to r's offset and then add a's offset.
        return new double[]
        {
            a[0]*r[0] + a[2]*r[1],
            a[1]*r[0] + a[3]*r[1],
            a[0]*r[2] + a[2]*r[3],
            a[1]*r[2] + a[3]*r[3],
            a[0]*r[4] + a[2]*r[5] + a[4],
            a[1]*r[4] + a[3]*r[5] + a[5],
        };
    }

    /// <summary>Decode a fixed-size UTF-16LE face name (not NUL-terminated) into Latin‑1‑safe bytes.</summary>
    static byte[] Utf16FaceBytes(byte[] d, int off, int maxChars)
    {
        // Reads up to maxChars code units and stops at a NUL or at the end of the data, then
        // encodes the result as Latin-1, one byte per character.
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < maxChars; i++)
        {
            int p = off + i * 2;
            // Both bytes of a code unit must be present.
            if (p + 1 >= d.Length) break;
            int ch = d[p] | (d[p + 1] << 8);
            if (ch == 0) break;
            sb.Append((char)ch);
        }
        return System.Text.Encoding.Latin1.GetBytes(sb.ToString());
    }

    // ---- little-endian helpers ----

    static int I16(byte[] d, int o)
        => (short)(d[o] | (d[o + 1] << 8));

    /// <summary>
    /// Returns 0 past the end, so a short record reads missing flags as false.
    /// </summary>
    static int U8(byte[] d, int o)
        => o < d.Length ? d[o] : 0;

    /// <summary>
    /// Returns 0 when fewer than four bytes remain, so short records read missing fields as zero
    /// instead of throwing.
    /// </summary>
    static int I32(byte[] d, int o)
        => o + 3 < d.Length ? d[o] | (d[o + 1] << 8) | (d[o + 2] << 16) | (d[o + 3] << 24) : 0;

    /// <summary>
    /// Parse casts the result back to int, so a size above int.MaxValue turns negative and fails
    /// the size &lt; 8 check.
    /// </summary>
    static long U32(byte[] d, int o)
        => I32(d, o) & 0xFFFFFFFFL;

    /// <summary>
    /// Reinterprets the raw 32 bits as an IEEE single-precision float.
    /// </summary>
    static float F32(byte[] d, int o)
        => BitConverter.Int32BitsToSingle(I32(d, o));
}
