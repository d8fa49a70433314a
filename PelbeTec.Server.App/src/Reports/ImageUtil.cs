/*
 * Downscales a PNG data URI so its longer side is at most maxSize, keeping the aspect ratio, and
 * returns it re-encoded as a base64 PNG data URI. Input without the data: prefix or a comma comes
 * back unchanged, with null returned as empty. Any input whose payload fails to decode also comes
 * back unchanged.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Media.Imaging;

namespace PelbeTec.Server.App.Reports;

public static class ImageUtil
{
    /// <summary>
    /// Thu nhỏ ảnh PNG data-URI xuống chiều dài cạnh tối đa maxSize (giữ tỉ lệ).
    /// </summary>
    public static string ShrinkPngDataUri(string? dataUri, int maxSize = 256)
    {
        if (string.IsNullOrEmpty(dataUri) || !dataUri!.StartsWith("data:")) return dataUri ?? "";
        int comma = dataUri.IndexOf(',');
        if (comma < 0) return dataUri;
        try
        {
            byte[] bytes = Convert.FromBase64String(dataUri[(comma + 1)..]);
            using var src = new MemoryStream(bytes);
            using var bmp = new Bitmap(src);
            int w = bmp.PixelSize.Width, h = bmp.PixelSize.Height;
            int m = Math.Max(w, h);
            using var ms = new MemoryStream();
            if (m > maxSize && m > 0)
            {
                double s = (double)maxSize / m;
                // For 1024×512 with maxSize 256, s is 0.25 and the target is 256×128; each side is
                // kept at least 1 pixel.
                var target = new PixelSize(Math.Max(1, (int)Math.Round(w * s)), Math.Max(1, (int)Math.Round(h * s)));
                using var scaled = bmp.CreateScaledBitmap(target, BitmapInterpolationMode.HighQuality);
                scaled.Save(ms);
            }
            else bmp.Save(ms);
            return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch { return dataUri; }
    }
}
