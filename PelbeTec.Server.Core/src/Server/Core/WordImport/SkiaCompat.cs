using SkiaSharp;

namespace PelbeTec.Server.Core.WordImport;

/// <summary>Wrappers over the SkiaSharp 3.x API surface that differs from 2.88.</summary>
internal static class SkiaCompat
{
    /// <summary>
    /// Linear filtering with no mipmaps replaces the older filter-quality setting when an image is
    /// drawn into a destination rectangle.
    /// </summary>
    public static void DrawImageLinear(SKCanvas canvas, SKImage img, SKRect dest)
        => canvas.DrawImage(img, dest, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));

    /// <summary>3.x dropped SKTextAlign param from DrawText.</summary>
    public static void DrawText(SKCanvas canvas, string text, float x, float y, SKTextAlign align,
        SKFont font, SKPaint paint)
        => canvas.DrawText(text, x, y, align, font, paint);

    /// <summary>3.x dropped the meas output param from MeasureText.</summary>
    public static float MeasureText(SKFont font, string text)
        => font.MeasureText(text);
    /// <summary>SKFilterQuality.High downsampling.</summary>
    public static SKBitmap ResizeHighQuality(SKBitmap src, SKImageInfo info)
        => src.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell));
}
