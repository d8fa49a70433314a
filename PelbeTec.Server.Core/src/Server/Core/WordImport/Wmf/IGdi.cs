/*
 * Declares the calls a metafile parser replays its records into. These cover header and footer
 * brackets, window and viewport mapping, drawing primitives, saving and restoring the device
 * context, object creation and selection, text output and path brackets. Created objects come back
 * as marker interfaces, so a parser can keep them in a handle table and pass them back to select
 * or delete them without knowing the implementation's types.
 */
namespace PelbeTec.Server.Core.WordImport.Wmf;

/// <summary>
/// Integer logical point; WmfParser fills it from signed 16-bit values.
/// </summary>
internal readonly struct WmfPoint
{
    public WmfPoint(int x, int y) { X = x; Y = y; }
    public int X { get; }
    public int Y { get; }
}

/// <summary>
/// Has no members; SkiaGdi tells its objects apart by concrete type when one is selected.
/// </summary>
internal interface IGdiObject { }
internal interface IGdiPen : IGdiObject { }
internal interface IGdiBrush : IGdiObject { }
internal interface IGdiFont : IGdiObject { }

/// <summary>The GDI calls a metafile record stream is replayed into (see EmfParser).</summary>
internal interface IGdi
{
    void Header();
    /// <summary>
    /// Gives the picture's bounds; SkiaGdi creates its bitmap here, so drawing calls made before it
    /// reach no canvas.
    /// </summary>
    void EmfHeader(int left, int top, int right, int bottom);
    void Footer();

    void SetWindowExtEx(int width, int height, WmfPoint? old);
    void SetWindowOrgEx(int x, int y, WmfPoint? old);
    void SetViewportExtEx(int x, int y, WmfPoint? old);
    void SetViewportOrgEx(int x, int y, WmfPoint? old);
    void ScaleViewportExtEx(int x, int xd, int y, int yd, WmfPoint? old);
    void ScaleWindowExtEx(int x, int xd, int y, int yd, WmfPoint? old);

    void SetPixel(int x, int y, int color);
    void SetMapMode(int mode);
    void SetBkMode(int mode);
    void SetPolyFillMode(int mode);
    void SetRop2(int mode);
    void SetTextAlign(int align);
    void SetTextColor(int color);
    void SetBkColor(int color);

    void MoveToEx(int x, int y, WmfPoint? old);
    void LineTo(int x, int y);
    void PolyBezier(WmfPoint[] points);
    void PolyBezierTo(WmfPoint[] points);
    void Polygon(WmfPoint[] points);
    void Polyline(WmfPoint[] points);
    void PolyPolygon(WmfPoint[][] points);
    void Ellipse(int left, int top, int right, int bottom);
    void Rectangle(int left, int top, int right, int bottom);
    void RoundRect(int left, int top, int right, int bottom, int width, int height);
    void Arc(int left, int top, int right, int bottom, int sx, int sy, int ex, int ey);
    void ArcTo(int left, int top, int right, int bottom, int sx, int sy, int ex, int ey);
    void Chord(int left, int top, int right, int bottom, int sx, int sy, int ex, int ey);
    void Pie(int left, int top, int right, int bottom, int sx, int sy, int ex, int ey);

    void SaveDC();
    /// <summary>
    /// SkiaGdi reads a negative value as levels back from the top and a positive one as an absolute
    /// level.
    /// </summary>
    void RestoreDC(int savedDC);
    void SelectObject(IGdiObject obj);
    void DeleteObject(IGdiObject obj);
    IGdiBrush CreateBrushIndirect(int style, int color, int hatch);
    IGdiPen CreatePenIndirect(int style, int width, int color);
    IGdiFont CreateFontIndirect(int height, int width, int escapement, int orientation, int weight,
        bool italic, bool underline, bool strikeout, int charset, int outPrecision, int clipPrecision,
        int quality, int pitchAndFamily, byte[] faceName);
    /// <summary>
    /// Text arrives as bytes; WmfParser passes UTF-8 and SkiaGdi decodes it as UTF-8.
    /// </summary>
    void ExtTextOut(int x, int y, int options, int[]? rect, byte[] text, int[]? dx);

    /// <summary>
    /// Between BeginPath and the path-ending calls, SkiaGdi collects primitives into a pending
    /// path; FillPath, StrokePath and StrokeAndFillPath then paint it.
    /// </summary>
    void BeginPath();
    void EndPath();
    void CloseFigure();
    void FillPath();
    void StrokePath();
    void StrokeAndFillPath();
    void AbortPath();
}
