/*
 * Maps a small set of GDI+-style drawing calls onto a SkiaSharp SKCanvas supplied at construction.
 * Each draw call builds a short-lived SKPaint from a Pen for strokes or a Brush for fills, issues
 * the matching canvas call and disposes the paint; DrawLines and DrawPolygon first build an SKPath
 * from their points. Save, Restore and the transform methods pass straight to the canvas, so
 * transforms accumulate on it until Restore is given a count that Save returned.
 */
using SkiaSharp;

namespace PelbeTec.Server.Core.WordImport.Gdi {
    /// Graphics = GDI+ wafer-thin facade over SKCanvas. Only surface the copied emitters touch:
    /// DrawPath/FillPath (+Pen/Brush), DrawEllipse, DrawLine/DrawLines, DrawRectangle,
    /// DrawPolygon, Save/Restore, ScaleTransform, TranslateTransform, RotateTransform.
    public sealed class Graphics {
        private readonly SKCanvas _c;
        public Graphics(SKCanvas c) => _c = c;

        private static SKPaint Stroke(Pen p) {
            var paint = new SKPaint { Style = SKPaintStyle.Stroke, Color = p.Color.Sk,
                StrokeWidth = p.Width <= 0 ? 1f : p.Width, IsAntialias = true };
            // A dash effect needs at least one on/off pair; it starts at phase 0.
            if (p.DashPattern is { Length: >= 2 })
                paint.PathEffect = SKPathEffect.CreateDash(p.DashPattern, 0);
            return paint;
        }
        private static SKPaint Fill(Brush b) => new SKPaint { Style = SKPaintStyle.Fill, Color = b.Color.Sk, IsAntialias = true };

        public void DrawPath(Pen pen, GraphicsPath path) { using var p = Stroke(pen); _c.DrawPath(path.Sk, p); }
        public void FillPath(Brush brush, GraphicsPath path) { using var p = Fill(brush); _c.DrawPath(path.Sk, p); }

        /// <summary>
        /// GDI+ x, y, width, height become SKRect left, top, right, bottom.
        /// </summary>
        public void DrawEllipse(Pen pen, float x, float y, float w, float h) { using var p = Stroke(pen); _c.DrawOval(new SKRect(x, y, x + w, y + h), p); }
        public void DrawEllipse(Pen pen, RectangleF r) => DrawEllipse(pen, r.X, r.Y, r.Width, r.Height);

        public void DrawRectangle(Pen pen, float x, float y, float w, float h) { using var p = Stroke(pen); _c.DrawRect(new SKRect(x, y, x + w, y + h), p); }

        public void DrawLine(Pen pen, float x1, float y1, float x2, float y2) { using var p = Stroke(pen); _c.DrawLine(x1, y1, x2, y2, p); }

        public void DrawLines(Pen pen, PointF[] pts) {
            // Fewer than two points draw nothing.
            if (pts.Length < 2) return;
            using var paint = Stroke(pen); using var path = new SKPath();
            path.MoveTo(pts[0].X, pts[0].Y);
            for (int i = 1; i < pts.Length; i++) path.LineTo(pts[i].X, pts[i].Y);
            _c.DrawPath(path, paint);
        }

        public void DrawPolygon(Pen pen, PointF[] pts) {
            if (pts.Length < 2) return;
            using var paint = Stroke(pen); using var path = new SKPath();
            path.MoveTo(pts[0].X, pts[0].Y);
            for (int i = 1; i < pts.Length; i++) path.LineTo(pts[i].X, pts[i].Y);
            // Close adds the closing segment back to the first point.
            path.Close();
            _c.DrawPath(path, paint);
        }

        public int Save() => _c.Save();
        /// <summary>
        /// RestoreToCount pops every save above s, not just the latest one.
        /// </summary>
        public void Restore(int s) => _c.RestoreToCount(s);
        public void TranslateTransform(float x, float y) => _c.Translate(x, y);
        public void ScaleTransform(float x, float y) => _c.Scale(x, y);
        public void RotateTransform(float deg) => _c.RotateDegrees(deg);
        public void Clear(Color c) => _c.Clear(c.Sk);
    }

    public sealed class Axis {
        public Axis() { }
    }
}
