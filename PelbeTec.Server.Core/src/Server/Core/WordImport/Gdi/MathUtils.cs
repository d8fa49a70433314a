namespace PelbeTec.Server.Core.WordImport.Gdi {
    /// Geometry helpers used by the emitters. Vectors=PointF.
    public static class MathUtils {
        // Rotate a vector by an angle in degrees, rounded to 4 decimals.
        public static PointF RotateVector2(PointF vec, float angle) {
            // Degrees to radians (pi/180); 90 becomes about 1.5708.
            angle *= 0.017453292f;
            float c = (float)System.Math.Cos(angle), s = (float)System.Math.Sin(angle);
            // Rounding to 4 decimals clears float noise, so rotating (1,0) by 90 gives exactly
            // (0,1) rather than a tiny non-zero x.
            float x = ((float)System.Math.Round(10000 * (vec.X * c - vec.Y * s))) / 10000;
            float y = ((float)System.Math.Round(10000 * (vec.X * s + vec.Y * c))) / 10000;
            return new PointF(x, y);
        }
        // Rotate a point about a center (angle in radians).
        public static PointF RotatePoint(float x, float y, float centerX, float centerY, float angle) {
            double c = System.Math.Cos(angle), s = System.Math.Sin(angle);
            // Offsets are taken from the center, rotated, then added back to the center.
            float ox = x - centerX, oy = y - centerY;
            return new PointF(centerX + (float)(ox * c - oy * s), centerY + (float)(ox * s + oy * c));
        }
    }
}
