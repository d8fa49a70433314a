using System;
using System.Collections.Generic;

namespace PelbeTec.Server.Core.Printing;

/// <summary>
/// Gom các kỳ in gần nhau thành 1 lô — mục đích: <b>1 lần render Excel / 1 lần diff / 1 lần broadcast</b> thay vì N.
/// <para>
/// <b>Thể thức đóng lô</b> — một lô <i>đóng</i> (gửi đi) khi: (a) im lặng đủ <c>quiet</c> tính từ lần in cuối,
/// hoặc (b) đã chờ đủ <c>maxWait</c> kể từ lần in đầu, hoặc (c) đủ <c>maxBatch</c> kỳ (để một mẻ khổng lồ
/// không dồn hết vào một cú). Điều kiện (b) là cái chặn người in liên tục đẩy lô mãi không đi.
/// </para>
/// <para>
/// Là một bộ gom THUẦN (không tham chiếu DB, không lịch, không đồng hồ hệ thống): nó chỉ trả "những kỳ
/// nào đã đến lúc đóng". Vòng lặp lịch và việc đọc DB là chuyện của nơi gọi.
/// Đồng loạt mọi thao tác dùng <b>giờ UTC truyền vào</b>, không đụng <c>DateTime.UtcNow</c>, nên
/// test được bằng một <c>DateTime</c> giả.
/// </para>
/// </summary>
public sealed class PrintBatcher
{
    private readonly object _gate = new();
    private readonly List<long> _ids = new();
    /// <summary>
    /// Tracks membership so Add can reject a duplicate id in constant time; it always holds exactly
    /// the ids in _ids.
    /// </summary>
    private readonly HashSet<long> _waiting = new();
    private TimeSpan _quiet;
    private TimeSpan _maxWait;
    private int _maxBatch;
    private DateTime _firstUtc;
    private DateTime _lastUtc;

    public PrintBatcher(TimeSpan quiet, TimeSpan maxWait, int maxBatch)
    {
        Configure(quiet, maxWait, maxBatch);
    }

    /// <summary>Đổi thông số giữa lô mà không cần dựng lại.</summary>
    public void Configure(TimeSpan quiet, TimeSpan maxWait, int maxBatch)
    {
        lock (_gate)
        {
            _quiet = quiet;
            _maxWait = maxWait;
            // A maxBatch of zero or below is raised to 1, so TakeDue always takes at least one id
            // once a batch is due.
            _maxBatch = Math.Max(1, maxBatch);
        }
    }

    /// <summary>Số kỳ đang chờ trong lô.</summary>
    public int Count
    {
        get { lock (_gate) { return _ids.Count; } }
    }

    /// <summary>Thêm 1 kỳ vào lô đang gom. Bỏ qua nếu kỳ đó đã có trong lô (một kỳ chỉ in 1 lần).</summary>
    public void Add(long candidateId, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (!_waiting.Add(candidateId))
            {
                // A duplicate leaves _lastUtc unchanged, so re-adding the same id cannot keep
                // postponing the quiet deadline.
                return;   // đã có rồi — không tính lại giờ chờ, không phình mốc quiet
            }

            if (_ids.Count == 0)
            {
                // Only the first id of an empty batch sets the start mark, which makes maxWait
                // count from the oldest waiting id.
                _firstUtc = nowUtc;   // lô mới: mốc khởi sự mới
            }

            _ids.Add(candidateId);
            _lastUtc = nowUtc;
        }
    }

    /// <summary>
    /// Lấy ra <b>phần lô đã đến hạn</b> đóng; phần chưa lấy GIỮ NGUYÊN trong lô. Trả rỗng nếu chưa
    /// đến hạn. Trường hợp bình thường trả cả lô; trường hợp phình quá (quá <c>maxBatch</c>) thì chỉ
    /// bốc ra đúng bằng ấy và để phần dư chờ lần đóng kế tiếp.
    /// </summary>
    public IReadOnlyList<long> TakeDue(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (_ids.Count == 0)
            {
                return Array.Empty<long>();
            }

            // Ba thể thức đóng lô: đủ quiet (im lặng), đủ maxWait (chờ quá lâu), hoặc phình tới maxBatch.
            if (_ids.Count < _maxBatch
                && nowUtc - _lastUtc < _quiet
                && nowUtc - _firstUtc < _maxWait)
            {
                return Array.Empty<long>();
            }

            // With 250 waiting and maxBatch 100, this takes 100, and the 150 left behind get a
            // fresh start mark in TakeCore.
            var take = Math.Min(_ids.Count, _maxBatch);
            return TakeCore(take, nowUtc);
        }
    }

    /// <summary>Lấy hết lô bất kể đến hạn — cho lúc dừng dịch vụ, để không để mất kỳ dở dang.</summary>
    public IReadOnlyList<long> TakeAll()
    {
        lock (_gate)
        {
            // _lastUtc is passed only as the start mark for any remainder, and none remains
            // because the whole count is taken.
            return _ids.Count == 0 ? Array.Empty<long>() : TakeCore(_ids.Count, _lastUtc);
        }
    }

    /// <remarks>
    /// Gọi trong khóa. Mốc "lần in đầu" của phần dư được dựng lại từ <paramref name="nowUtc"/> (coi như kỳ
    /// tiếp theo mới chờ từ lúc này) để nó còn co giãn theo đúng tiêu chí gom, chứ không lấy mốc cũ mà đóng
    /// ngay cho xong.
    /// </remarks>
    private List<long> TakeCore(int count, DateTime nowUtc)
    {
        // Takes from the front, so ids leave in the order they were added.
        var taken = _ids.GetRange(0, count);
        _ids.RemoveRange(0, count);
        foreach (var id in taken)
        {
            // Removing from the set lets the same id be added again in a later batch.
            _waiting.Remove(id);
        }

        if (_ids.Count > 0)
        {
            // Without a reset, the remainder would inherit the old start and close again on the
            // next call through maxWait.
            _firstUtc = nowUtc;
        }

        return taken;
    }
}
