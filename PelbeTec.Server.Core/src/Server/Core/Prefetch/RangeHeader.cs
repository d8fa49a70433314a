using System;

namespace PelbeTec.Server.Core.Prefetch;

/// <summary>
/// Đọc <c>Range: bytes=from-to</c> ở dạng tối thiểu cần cho tải lại đoạn.
/// <para>Chỉ hỗ trợ một dải đơn, không multipart. Header sai không làm hỏng request — trả toàn tệp.</para>
/// </summary>
public static class RangeHeader
{
    /// <summary>Dải hợp lệ nằm trong <paramref name="total"/> byte.</summary>
    public static bool TryParse(string? header, long total, out long from, out long to)
    {
        from = 0;
        // These defaults describe the whole file, and they are what callers get when the method
        // returns true with no header.
        to = total - 1;
        if (total <= 0)
        {
            to = 0;
            // An empty file has no valid range, so this returns false with 0 to 0.
            return false;
        }

        if (string.IsNullOrWhiteSpace(header))
        {
            // No header returns true with the full range, while a malformed header returns false
            // with the same range.
            return true;                             // không xin đoạn nào: trả toàn tệp
        }

        const string prefix = "bytes=";
        if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var spec = header[prefix.Length..].Trim();
        if (spec.Contains(','))
        {
            return false;                            // multipart không thuộc phạm vi dịch vụ này
        }

        var dash = spec.IndexOf('-');
        if (dash < 0)
        {
            return false;
        }

        var startText = spec[..dash].Trim();
        var endText = spec[(dash + 1)..].Trim();

        if (startText.Length == 0)
        {
            // Dải dạng suffix: "bytes=-N" là N byte cuối tệp.
            if (!long.TryParse(endText, out var suffix) || suffix <= 0)
            {
                return false;
            }

            // A suffix larger than the file is clamped: bytes=-500 on a 200-byte file gives 0 to
            // 199.
            from = Math.Max(0, total - suffix);
            return true;
        }

        if (!long.TryParse(startText, out from) || from < 0 || from >= total)
        {
            from = 0;
            return false;                            // dải hỏng: trả toàn tệp như chưa có header
        }

        if (endText.Length == 0)
        {
            return true;                             // "42-": tới cuối tệp
        }

        // bytes=10-5 fails here and restores to, but from keeps 10, so callers should ignore from
        // and to when the result is false.
        if (!long.TryParse(endText, out to) || to < from)
        {
            to = total - 1;
            return false;
        }

        if (to >= total)
        {
            // bytes=0-999 on a 100-byte file gives 0 to 99.
            to = total - 1;                          // vượt cuối tệp thì kẹp lại, không coi là lỗi
        }

        return true;
    }
}
