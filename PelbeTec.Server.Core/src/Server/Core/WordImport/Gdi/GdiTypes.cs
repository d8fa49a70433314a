/*
 * Gives shape-drawing code written against GDI+ names a thin layer over SkiaSharp. Color wraps an
 * SKColor. Pen and Brush only carry colour, width and dash data and hold nothing native.
 * RectangleF and its extensions supply edges and centres. GraphicsPath builds one SKPath and uses
 * a single flag to track whether a figure is open, so lines, Béziers and arcs continue that figure
 * while ellipses, rectangles and polygons stand apart from it.
 */
using SkiaSharp;

namespace PelbeTec.Server.Core.WordImport.Gdi {
    /// GDI+-style value types over SkiaSharp, the surface OfficeAutoShape and Graphics use.
    public readonly struct Color {
        public Color(SKColor sk) => Sk = sk;
        public SKColor Sk { get; }
        public static Color Black => new(SKColors.Black);
    }

    public class Pen : IDisposable {
        public Pen(Color color, float width) { Color = color; Width = width; }
        public Color Color { get; }
        public float Width { get; }
        public float[]? DashPattern { get; set; }
        public void Dispose() { }
    }

    public class Brush : IDisposable {
        /// <summary>
        /// Protected, so a brush is made only through a subclass such as SolidBrush; Dispose has
        /// nothing to release.
        /// </summary>
        protected Brush(Color color) => Color = color;
        public Color Color { get; }
        public void Dispose() { }
    }

    public sealed class SolidBrush : Brush {
        public SolidBrush(Color color) : base(color) { }
    }

    public static class Pens {
        /// <summary>
        /// Builds a new one-unit-wide black pen on every access.
        /// </summary>
        public static Pen Black => new(Color.Black, 1);
    }

    public struct PointF {
        public PointF(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
        public static PointF Empty => default;
    }

    public readonly struct RectangleF {
        public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
        public float Right => X + Width;
        public float Bottom => Y + Height;
    }

    public static class RectangleFExtensions {
        /// <summary>
        /// For X = 10 and Width = 20 the centre is 20; CenterY works the same way on Y and Height.
        /// </summary>
        public static float CenterX(this RectangleF r) => r.X + r.Width / 2;
        public static float CenterY(this RectangleF r) => r.Y + r.Height / 2;
    }

    /// GDI+ path semantics: lines, arcs and curves join onto the open figure (angles in degrees,
    /// clockwise); ellipses, rectangles and polygons are closed figures of their own.
    public sealed class GraphicsPath : IDisposable {
        /// <summary>
        /// True once the current figure has a point, so the next line or curve connects to it
        /// instead of moving.
        /// </summary>
        bool _open;
        public SKPath Sk { get; } = new();

        /// <summary>
        /// Only clears the flag: the previous figure is left unclosed and the next point starts a
        /// new contour.
        /// </summary>
        public void StartFigure() => _open = false;
        public void CloseFigure() { if (_open) Sk.Close(); _open = false; }

        /// <summary>
        /// After AddLine(0,0,10,0), a call to AddLine(20,0,30,0) first draws a connecting segment
        /// from (10,0) to (20,0), as GDI+ does.
        /// </summary>
        void JoinTo(float x, float y) {
            if (_open) Sk.LineTo(x, y); else Sk.MoveTo(x, y);
            _open = true;
        }

        public void AddLine(float x1, float y1, float x2, float y2) { JoinTo(x1, y1); Sk.LineTo(x2, y2); }

        public void AddLines(PointF[] pts) { foreach (var p in pts) JoinTo(p.X, p.Y); }

        public void AddBezier(float x1, float y1, float x2, float y2, float x3, float y3, float x4, float y4) {
            JoinTo(x1, y1);
            Sk.CubicTo(x2, y2, x3, y3, x4, y4);
        }

        public void AddArc(float x, float y, float w, float h, float startAngle, float sweepAngle) {
            // Skia drops a full 360° sweep, GDI+ draws the whole ellipse.
            if (Math.Abs(sweepAngle) >= 360) sweepAngle = Math.Sign(sweepAngle) * 359.99f;
            // The last argument moves to the arc's start when no figure is open; otherwise Skia
            // draws a straight line from the current point to that start.
            Sk.ArcTo(new SKRect(x, y, x + w, y + h), startAngle, sweepAngle, !_open);
            _open = true;
        }
        public void AddArc(RectangleF r, float startAngle, float sweepAngle) => AddArc(r.X, r.Y, r.Width, r.Height, startAngle, sweepAngle);

        /// <summary>
        /// The oval is its own closed contour, and clearing the flag keeps the next line from
        /// joining onto it.
        /// </summary>
        public void AddEllipse(float x, float y, float w, float h) { Sk.AddOval(new SKRect(x, y, x + w, y + h)); _open = false; }
        public void AddEllipse(RectangleF r) => AddEllipse(r.X, r.Y, r.Width, r.Height);

        public void AddRectangle(RectangleF r) { Sk.AddRect(new SKRect(r.X, r.Y, r.Right, r.Bottom)); _open = false; }

        public void AddPolygon(PointF[] pts) {
            Sk.AddPoly(pts.Select(p => new SKPoint(p.X, p.Y)).ToArray(), true);
            _open = false;
        }

        public void Dispose() => Sk.Dispose();
    }
}
