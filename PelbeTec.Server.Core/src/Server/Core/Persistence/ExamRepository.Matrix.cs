using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    /// <summary>Ma trận thí sinh × môn cho màn admin Dashboard. Chỉ <c>SELECT</c>,
    /// không tạo index.</summary>
    public async Task<IReadOnlyList<MatrixRow>> GetMatrixRowsAsync(CancellationToken ct = default)
    {
        // Each call opens its own read connection instead of using the shared writer, so it does
        // not take the write gate.
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        // Dự phòng cho SBD không nằm trong danh sách SV.
        const string sql = """
            SELECT COALESCE(st.code, c.sbd) AS code,
                   COALESCE(st.full_name, c.full_name) AS name,
                   c.subject_id AS sid, s.title AS title,
                   c.total_score AS score, c.status AS status
            FROM candidate c
            JOIN subject s ON s.id = c.subject_id
            LEFT JOIN student st ON st.id = c.student_id
            ORDER BY code, c.subject_id;
            """;
        var rows = await read.QueryAsync(sql);
        var list = new List<MatrixRow>();
        // Dapper returns SQLite integers as long, so sid is cast to long before int. A NULL name
        // becomes an empty string, and a NULL score stays null.
        foreach (var r in rows)
            list.Add(new MatrixRow((string)r.code, (string)(r.name ?? ""), (int)(long)r.sid, (string)r.title,
                r.score is null ? null : (double)r.score, (string)r.status));
        return list;
    }

    public async Task<long> CountSubjectsAsync(CancellationToken ct = default)
    {
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        return await read.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM subject;");
    }

    /// <summary>ISO-8601 (được ghi bằng <c>DateTimeKind.Utc</c>) KHÔNG mang tiền tố
    /// kind, nên mặc định của <c>DateTime.TryParse</c> sẽ gắn <c>Unspecified</c> cho
    /// chuỗi vốn là UTC → swizzle múi giờ sai khi trình bày giờ chuẩn Việt Nam.</summary>
    private static DateTime? ParseUtc(string s) =>
        DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out var t) ? t : null;

    /// <summary>
    /// Runs a TRUNCATE WAL checkpoint on the writer connection only if the write gate can be taken
    /// without waiting; otherwise the checkpoint is skipped. Every step swallows its own exception
    /// so that disposal always reaches the end.
    /// </summary>
    public void Dispose()
    {
        // TRUNCATE WAL checkpoint qua conn writer. Dưới gate: nếu gate đang bị giữ
        // thì bỏ qua checkpoint — try/catch nuốt lỗi.
        bool held = false;
        // Wait(0) never blocks. If another holder has the gate, held stays false and the writer
        // connection is closed without a checkpoint.
        try { held = _writeGate.Wait(0); } catch { }
        try
        {
            // A checkpoint runs only on an open connection. A null or closed writer skips it.
            if (held && _writeConn is { State: System.Data.ConnectionState.Open } w)
                w.Execute("PRAGMA wal_checkpoint(TRUNCATE);");
        }
        catch { }
        finally { if (held) { try { _writeGate.Release(); } catch { } } }
        try { _writeConn?.Dispose(); } catch { }
        _writeConn = null;
        _writeGate.Dispose();
    }
}
