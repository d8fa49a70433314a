/*
 * Rasterises a metafile by implementing IGdi on a Skia bitmap. A parser drives the calls,
 * EmfHeader creates a white canvas, and each drawing call maps logical coordinates through the
 * current window and viewport and paints at once. All changeable drawing state lives in a Dc
 * object, which SaveDC copies onto a stack and RestoreDC pops back. Between BeginPath and the
 * path-ending calls, primitives are appended to one pending SKPath and painted later with the pen
 * and brush current at that time. Render returns PNG bytes, or null when parsing threw one of
 * three exception types or no header created the bitmap.
 */
using SkiaSharp;

namespace PelbeTec.Server.Core.WordImport.Wmf;

/// <summary>
/// Renders the IGdi calls of a metafile onto a Skia bitmap the size of the picture's bounds,
/// for pictures a browser cannot show (EMF).
/// </summary>
internal sealed class SkiaGdi : IGdi, IDisposable
{
    /// <summary>
    /// Immutable records, so a Dc copy can share them with the current state.
    /// </summary>
    sealed record Pen(int Style, int Width, SKColor Color) : IGdiPen;
    sealed record Brush(int Style, SKColor Color) : IGdiBrush;
    sealed record Font(int Height, int Weight, bool Italic, string Face) : IGdiFont;

    /// <summary>
    /// Defaults: a one-wide black pen, a white brush, map mode 1 (unscaled) and PolyFill 1, which
    /// Paint treats as even-odd.
    /// </summary>
    sealed class Dc
    {
        public Pen Pen = new(0, 1, SKColors.Black);
        public Brush Brush = new(0, SKColors.White);
        public Font Font = new(-12, 400, false, "Arial");
        public SKColor TextColor = SKColors.Black;
        public int TextAlign, PolyFill = 1, MapMode = 1;
        public SKPoint WinOrg, WinExt = new(1, 1), VpOrg, VpExt = new(1, 1), Cur;
        /// <summary>
        /// A shallow copy is enough because every field is a value type or an immutable record, and
        /// the setters replace fields rather than change them.
        /// </summary>
        public Dc Copy() => (Dc)MemberwiseClone();
    }

    /// <summary>
    /// Caps the bitmap's width and height in EmfHeader.
    /// </summary>
    const int MaxSide = 4096;
    SKBitmap? _bmp;
    SKCanvas? _canvas;
    SKPoint _origin;
    Dc _dc = new();
    readonly Stack<Dc> _saved = new();
    /// <summary>
    /// Pending path of the current path bracket; _inPath says whether drawing calls append to it
    /// instead of painting.
    /// </summary>
    SKPath? _path;
    bool _inPath;

    /// <summary>The EMF drawn to PNG, or null when it is malformed or draws nothing.</summary>
    public static byte[]? EmfToPng(byte[] emf) => Render(gdi => new EmfParser().Parse(emf, gdi));

    public static byte[]? WmfToPng(byte[] wmf) => Render(gdi => new WmfParser().Parse(wmf, gdi));

    static byte[]? Render(Action<IGdi> parse)
    {
        using var gdi = new SkiaGdi();
        // Exceptions of other types propagate to the caller.
        try { parse(gdi); }
        catch (Exception e) when (e is EmfParseException or ArgumentOutOfRangeException or IndexOutOfRangeException) { return null; }
        // No EmfHeader call means no bitmap, for instance a WMF with no placeable header and no
        // nonzero window extent.
        if (gdi._bmp == null) return null;
        using var data = gdi._bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public void Dispose() { _canvas?.Dispose(); _bmp?.Dispose(); _path?.Dispose(); }

    /// <summary>
    /// Reads the low byte as red, the next as green and the third as blue, as a GDI COLORREF;
    /// 0x0000FF gives red at full opacity.
    /// </summary>
    static SKColor Rgb(int c) => new((byte)c, (byte)(c >> 8), (byte)(c >> 16));

    // ---- coordinates: logical → device (window/viewport mapping) → bitmap ----
    bool Scaled => _dc.MapMode >= 7;   // MM_ISOTROPIC, MM_ANISOTROPIC
    /// <summary>
    /// Viewport extent over window extent, only in the scaled map modes; otherwise 1.
    /// </summary>
    float Sx => Scaled && _dc.WinExt.X != 0 ? _dc.VpExt.X / _dc.WinExt.X : 1;
    float Sy => Scaled && _dc.WinExt.Y != 0 ? _dc.VpExt.Y / _dc.WinExt.Y : 1;
    /// <summary>
    /// With window origin (100,0), window extent 1000, viewport extent 500 and both origins at 0,
    /// the logical x 300 maps to (300 − 100) × 0.5 = 100.
    /// </summary>
    SKPoint P(int x, int y) => new((x - _dc.WinOrg.X) * Sx + _dc.VpOrg.X - _origin.X,
                                  (y - _dc.WinOrg.Y) * Sy + _dc.VpOrg.Y - _origin.Y);
    SKPoint P(WmfPoint p) => P(p.X, p.Y);
    /// <summary>
    /// Standardized keeps width and height positive when a flipped mapping swaps the corners.
    /// </summary>
    SKRect R(int l, int t, int r, int b) { var a = P(l, t); var z = P(r, b); return new SKRect(a.X, a.Y, z.X, z.Y).Standardized; }

    public void Header() { }
    public void Footer() { }

    public void EmfHeader(int left, int top, int right, int bottom)
    {
        // Bounds 0,0,10000,50 give a 4096 × 50 bitmap; a zero or negative span becomes 1.
        int w = Math.Clamp(right - left, 1, MaxSide), h = Math.Clamp(bottom - top, 1, MaxSide);
        _bmp = new SKBitmap(w, h);
        _canvas = new SKCanvas(_bmp);
        _canvas.Clear(SKColors.White);
        // Subtracted in P, so the bounds' top-left lands on bitmap pixel (0,0).
        _origin = new SKPoint(left, top);
        // With a scaled map mode, the window extent then stretches over the whole bitmap.
        _dc.VpExt = new SKPoint(w, h);
    }

    public void SetWindowExtEx(int width, int height, WmfPoint? old) => _dc.WinExt = new(width, height);
    public void SetWindowOrgEx(int x, int y, WmfPoint? old) => _dc.WinOrg = new(x, y);
    public void SetViewportExtEx(int x, int y, WmfPoint? old) => _dc.VpExt = new(x, y);
    public void SetViewportOrgEx(int x, int y, WmfPoint? old) => _dc.VpOrg = new(x, y);
    /// <summary>
    /// Multiplies each extent by x/xd and y/yd; the call is dropped when either denominator is
    /// zero.
    /// </summary>
    public void ScaleViewportExtEx(int x, int xd, int y, int yd, WmfPoint? old)
    { if (xd != 0 && yd != 0) _dc.VpExt = new(_dc.VpExt.X * x / xd, _dc.VpExt.Y * y / yd); }
    public void ScaleWindowExtEx(int x, int xd, int y, int yd, WmfPoint? old)
    { if (xd != 0 && yd != 0) _dc.WinExt = new(_dc.WinExt.X * x / xd, _dc.WinExt.Y * y / yd); }

    public void SetPixel(int x, int y, int color)
    { var p = P(x, y); using var paint = new SKPaint { Color = Rgb(color) }; _canvas?.DrawPoint(p, paint); }
    public void SetMapMode(int mode) => _dc.MapMode = mode;
    /// <summary>
    /// Background mode, raster op and background colour are accepted but do not change the output.
    /// </summary>
    public void SetBkMode(int mode) { }
    public void SetPolyFillMode(int mode) => _dc.PolyFill = mode;
    public void SetRop2(int mode) { }
    public void SetTextAlign(int align) => _dc.TextAlign = align;
    public void SetTextColor(int color) => _dc.TextColor = Rgb(color);
    public void SetBkColor(int color) { }

    // ---- painting ----
    SKPaint? StrokePaint()
    {
        if ((_dc.Pen.Style & 0xF) == 5) return null;   // PS_NULL
        // A device-width pen was already scaled by the parser; a logical one scales here.
        float w = (_dc.Pen.Style & 0x40000000) != 0 ? _dc.Pen.Width : _dc.Pen.Width * Math.Abs(Sx);
        // A logical width of 3 at Sx 0.5 gives 1.5; no stroke is thinner than 1.
        return new SKPaint { Style = SKPaintStyle.Stroke, Color = _dc.Pen.Color, StrokeWidth = Math.Max(1, w), IsAntialias = true };
    }

    SKPaint? FillPaint() => _dc.Brush.Style == 1 ? null   // BS_NULL
        : new SKPaint { Style = SKPaintStyle.Fill, Color = _dc.Brush.Color, IsAntialias = true };

    void Paint(SKPath path, bool fill, bool stroke)
    {
        // Inside a path bracket the shape is only collected, and EndPathDraw later decides on fill
        // and stroke.
        if (_inPath) { _path?.AddPath(path); return; }
        if (_canvas == null) return;
        // Only PolyFill 2 gives winding; any other value fills even-odd.
        path.FillType = _dc.PolyFill == 2 ? SKPathFillType.Winding : SKPathFillType.EvenOdd;
        if (fill) { using var f = FillPaint(); if (f != null) _canvas.DrawPath(path, f); }
        if (stroke) { using var s = StrokePaint(); if (s != null) _canvas.DrawPath(path, s); }
    }

    /// <summary>
    /// Each point array becomes its own contour; empty arrays are skipped.
    /// </summary>
    SKPath Poly(IEnumerable<WmfPoint[]> polys, bool close)
    {
        var path = new SKPath();
        foreach (var pts in polys.Where(p => p.Length > 0))
            path.AddPoly(pts.Select(P).ToArray(), close);
        return path;
    }

    public void MoveToEx(int x, int y, WmfPoint? old)
    {
        _dc.Cur = P(x, y);
        // In a path, every MoveToEx starts a new contour.
        if (_inPath) _path?.MoveTo(_dc.Cur);
    }

    public void LineTo(int x, int y)
    {
        var to = P(x, y);
        // An empty pending path first moves to the current position, so a LineTo straight after
        // BeginPath still has a start.
        if (_inPath) { if (_path!.IsEmpty) _path.MoveTo(_dc.Cur); _path.LineTo(to); }
        else { using var s = StrokePaint(); if (s != null) _canvas?.DrawLine(_dc.Cur, to, s); }
        // The current position advances whether the line was painted or collected.
        _dc.Cur = to;
    }

    public void PolyBezier(WmfPoint[] points)
    {
        // Fewer than four points draw nothing and leave the current position unchanged.
        if (points.Length < 4) return;
        _dc.Cur = P(points[0]);
        if (_inPath) _path?.MoveTo(_dc.Cur);
        // The first point becomes the current position; the rest go on as groups of three.
        PolyBezierTo(points[1..]);
    }

    public void PolyBezierTo(WmfPoint[] points)
    {
        using var path = new SKPath();
        path.MoveTo(_dc.Cur);
        // Each group is two control points and an end point, which becomes the current position; 6
        // points make two curves, and a leftover one or two are ignored.
        for (int i = 0; i + 2 < points.Length; i += 3)
            path.CubicTo(P(points[i]), P(points[i + 1]), _dc.Cur = P(points[i + 2]));
        // Extend joins the curves onto the pending path's last contour instead of starting a new
        // one.
        if (_inPath) { _path!.AddPath(path, SKPathAddMode.Extend); return; }
        Paint(path, false, true);
    }

    public void Polygon(WmfPoint[] points) { using var p = Poly(new[] { points }, true); Paint(p, true, true); }
    public void Polyline(WmfPoint[] points)
    {
        // In a path the points extend the current contour as lines, starting from the first point
        // only when the pending path is empty; the current position is not moved.
        if (_inPath && points.Length > 0)
        {
            if (_path!.IsEmpty) _path.MoveTo(P(points[0]));
            foreach (var pt in points) _path.LineTo(P(pt));
            return;
        }
        using var p = Poly(new[] { points }, false); Paint(p, false, true);
    }
    public void PolyPolygon(WmfPoint[][] points) { using var p = Poly(points, true); Paint(p, true, true); }

    public void Ellipse(int left, int top, int right, int bottom)
    { using var p = new SKPath(); p.AddOval(R(left, top, right, bottom)); Paint(p, true, true); }
    public void Rectangle(int left, int top, int right, int bottom)
    { using var p = new SKPath(); p.AddRect(R(left, top, right, bottom)); Paint(p, true, true); }
    public void RoundRect(int left, int top, int right, int bottom, int width, int height)
    {
        using var p = new SKPath();
        // Corner radii are half the scaled corner-ellipse width and height.
        p.AddRoundRect(R(left, top, right, bottom), Math.Abs(width * Sx) / 2, Math.Abs(height * Sy) / 2);
        Paint(p, true, true);
    }

    // GDI arcs run counter-clockwise from the start radial to the end radial.
    SKPath ArcPath(int l, int t, int r, int b, int sx, int sy, int ex, int ey, bool pie, bool close)
    {
        var rect = R(l, t, r, b);
        var s = P(sx, sy); var e = P(ex, ey);
        // Angles of the two radials from the centre in degrees; with y pointing down, Skia counts
        // them clockwise on screen.
        float a0 = (float)(Math.Atan2(s.Y - rect.MidY, s.X - rect.MidX) * 180 / Math.PI);
        float a1 = (float)(Math.Atan2(e.Y - rect.MidY, e.X - rect.MidX) * 180 / Math.PI);
        // a0 = 0 and a1 = 90 (a point below the centre) give ((0 − 90) % 360 + 360) % 360 = 270,
        // so the sweep is −270: counter-clockwise through the top and the left side.
        float sweep = -(((a0 - a1) % 360 + 360) % 360);
        // Equal radials mean a whole ellipse, kept just short of 360 because Skia drops a full
        // sweep.
        if (sweep == 0) sweep = -359.99f;
        var path = new SKPath();
        // For a pie the arc is not forced to move, so a line runs from the centre to the arc's
        // start, and Close runs back to the centre.
        if (pie) path.MoveTo(rect.MidX, rect.MidY);
        path.ArcTo(rect, a0, sweep, !pie);
        if (close) path.Close();
        return path;
    }

    public void Arc(int l, int t, int r, int b, int sx, int sy, int ex, int ey)
    { using var p = ArcPath(l, t, r, b, sx, sy, ex, ey, false, false); Paint(p, false, true); }
    public void ArcTo(int l, int t, int r, int b, int sx, int sy, int ex, int ey)
    {
        using var p = ArcPath(l, t, r, b, sx, sy, ex, ey, false, false);
        Paint(p, false, true);
        // The current position moves to the arc's end point.
        _dc.Cur = p.LastPoint;
    }
    public void Chord(int l, int t, int r, int b, int sx, int sy, int ex, int ey)
    { using var p = ArcPath(l, t, r, b, sx, sy, ex, ey, false, true); Paint(p, true, true); }
    public void Pie(int l, int t, int r, int b, int sx, int sy, int ex, int ey)
    { using var p = ArcPath(l, t, r, b, sx, sy, ex, ey, true, true); Paint(p, true, true); }

    // ---- device context and objects ----
    public void SaveDC() => _saved.Push(_dc.Copy());
    public void RestoreDC(int savedDC)
    {
        // Negative: that many levels back; positive: the absolute level.
        int pops = savedDC < 0 ? -savedDC : _saved.Count - savedDC + 1;
        // With 3 states saved, savedDC 2 pops twice and restores the second saved state; −1 pops
        // once; popping stops when the stack is empty.
        for (int i = 0; i < pops && _saved.Count > 0; i++) _dc = _saved.Pop();
    }

    public void SelectObject(IGdiObject obj)
    {
        // Objects of other types, such as WmfParser's placeholders, leave the state as it is.
        switch (obj)
        {
            case Pen p: _dc.Pen = p; break;
            case Brush b: _dc.Brush = b; break;
            case Font f: _dc.Font = f; break;
        }
    }
    /// <summary>
    /// Nothing is released, and a deleted object that is still selected stays in use.
    /// </summary>
    public void DeleteObject(IGdiObject obj) { }

    /// <summary>
    /// The hatch is dropped, so hatched brushes fill solid in their colour.
    /// </summary>
    public IGdiBrush CreateBrushIndirect(int style, int color, int hatch) => new Brush(style, Rgb(color));
    public IGdiPen CreatePenIndirect(int style, int width, int color) => new Pen(style, width, Rgb(color));
    /// <summary>
    /// The face name is decoded as Latin-1; width, escapement, orientation and the remaining flags
    /// are dropped.
    /// </summary>
    public IGdiFont CreateFontIndirect(int height, int width, int escapement, int orientation, int weight,
        bool italic, bool underline, bool strikeout, int charset, int outPrecision, int clipPrecision,
        int quality, int pitchAndFamily, byte[] faceName)
        => new Font(height, weight, italic, System.Text.Encoding.Latin1.GetString(faceName));

    public void ExtTextOut(int x, int y, int options, int[]? rect, byte[] text, int[]? dx)
    {
        if (_canvas == null || text.Length == 0) return;
        var f = _dc.Font;
        // A height of 0 becomes 12; −16 at Sy 0.5 gives 8.
        float size = Math.Max(1, Math.Abs((f.Height == 0 ? 12 : f.Height) * Sy));
        // Falls back to the default typeface when the family lookup returns null.
        using var face = SKTypeface.FromFamilyName(f.Face,
            f.Weight >= 700 ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
            f.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default;
        using var font = new SKFont(face, size);
        using var paint = new SKPaint { Color = _dc.TextColor, IsAntialias = true };
        var p = P(x, y);
        // TA_BASELINE (24) draws on the baseline; TA_TOP (0) and TA_BOTTOM (8) shift by the metrics.
        int v = _dc.TextAlign & 24;
        // Skia's ascent is negative, so TA_TOP moves the baseline down by it, and TA_BOTTOM moves
        // it up by the descent.
        float baseline = v == 24 ? p.Y : v == 8 ? p.Y - font.Metrics.Descent : p.Y - font.Metrics.Ascent;
        // TA_CENTER (6) centres the text and TA_RIGHT (2) right-aligns it; any other value aligns
        // left.
        var align = (_dc.TextAlign & 6) switch { 6 => SKTextAlign.Center, 2 => SKTextAlign.Right, _ => SKTextAlign.Left };
        SkiaCompat.DrawText(_canvas, System.Text.Encoding.UTF8.GetString(text), p.X, baseline, align, font, paint);
    }

    // ---- path bracket ----
    public void BeginPath() { _path?.Dispose(); _path = new SKPath(); _inPath = true; }
    /// <summary>
    /// Only stops collecting; the path stays until a fill, stroke or abort call.
    /// </summary>
    public void EndPath() => _inPath = false;
    public void CloseFigure() => _path?.Close();
    void EndPathDraw(bool fill, bool stroke)
    {
        if (_path == null) return;
        // Cleared before Paint, so the path is drawn rather than appended into itself.
        _inPath = false;
        Paint(_path, fill, stroke);
        // Disposed and cleared, so a second FillPath in a row does nothing.
        _path.Dispose(); _path = null;
    }
    public void FillPath() => EndPathDraw(true, false);
    public void StrokePath() => EndPathDraw(false, true);
    public void StrokeAndFillPath() => EndPathDraw(true, true);
    public void AbortPath() { _path?.Dispose(); _path = null; _inPath = false; }
}
