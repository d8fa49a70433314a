using LiteDB;

namespace PelbeTec.Client.Core;

/// <summary>
/// LiteDB-backed answer cache. Two tables: `answers` (one row per question being
/// edited, written on every local debounce tick) and `session_meta` (per-candidate
/// attempt number, used to detect a server-side session reset on relaunch).
///
/// LiteDB is 100% managed — no native dll in publish, works with PublishSingleFile,
/// AppContainer and self-contained=false.
/// </summary>
public sealed class LocalAnswerStore : IDisposable
{
    private readonly LiteDatabase _db;
    private readonly ILiteCollection<LocalAnswer> _col;
    private readonly ILiteCollection<LocalSessionMeta> _meta;

    public LocalAnswerStore(string dbPath)
    {
        // GetFullPath lets a bare file name still resolve to a directory; CreateDirectory is a
        // no-op when it exists.
        var dir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Filename + Connection=shared so a stray second handle (e.g. a leftover Dispose
        // path that double-opens) doesn't lock us out with "file in use" on Windows.
        _db = new LiteDatabase($"Filename={dbPath};Connection=shared");
        _col = _db.GetCollection<LocalAnswer>("answers");
        // Every query here filters by CandidateId, so this index backs them all.
        _col.EnsureIndex(x => x.CandidateId);
        _meta = _db.GetCollection<LocalSessionMeta>("session_meta");
    }

    /// <summary>
    /// Zero means no attempt was recorded for this candidate.
    /// </summary>
    public int GetAttempt(long candidateId)
        => _meta.FindById(candidateId)?.Attempt ?? 0;

    public void SetAttempt(long candidateId, int attempt)
        => _meta.Upsert(new LocalSessionMeta { CandidateId = candidateId, Attempt = attempt });

    private static string Key(long c, int q) => $"{c}:{q}";

    /// <summary>
    /// Upsert keyed by (candidate,question). Drops writes whose seq is older than
    /// what's there already (monotonicity per-device).
    /// </summary>
    public void Upsert(long candidateId, int questionId, string? text, long clientSeq)
    {
        var id = Key(candidateId, questionId);
        var existing = _col.FindById(id);
        // Equal seq still overwrites, so resaving the same seq replaces text; only strictly older
        // writes are ignored.
        if (existing is not null && clientSeq < existing.ClientSeq) return;
        _col.Upsert(new LocalAnswer
        {
            Id = id,
            CandidateId = candidateId,
            QuestionId = questionId,
            AnswersText = text,
            ClientSeq = clientSeq,
            Synced = false,
        });
    }

    /// <summary>Mark a row as committed by the server. Use after a successful Save invoke.</summary>
    public void MarkSynced(long candidateId, int questionId, long clientSeq)
    {
        var row = _col.FindById(Key(candidateId, questionId));
        if (row is null) return;
        // A newer local edit since this Save was sent must stay unsynced, so a stale ack for an
        // older seq is ignored.
        if (row.ClientSeq != clientSeq) return;
        row.Synced = true;
        _col.Update(row);
    }

    /// <summary>All rows not yet synced — drained on reconnect to push the most recent draft up.</summary>
    public IReadOnlyList<LocalAnswer> GetUnsynced(long candidateId)
        => _col.Find(x => x.CandidateId == candidateId && !x.Synced).ToList();

    public IReadOnlyList<LocalAnswer> GetAll(long candidateId)
        => _col.Find(x => x.CandidateId == candidateId).ToList();

    /// <summary>Fresh attempt: drop every cached row for this candidate.</summary>
    public void ClearCandidate(long candidateId)
        => _col.DeleteMany(x => x.CandidateId == candidateId);

    /// <summary>Sweep: keep only <paramref name="keepCandidateId"/>, remove everything else (orphaned candidate dbs).</summary>
    public void ClearOthers(long keepCandidateId)
    {
        // Removes both answers and attempt metadata, so another candidate relaunching here starts
        // from attempt 0.
        _col.DeleteMany(x => x.CandidateId != keepCandidateId);
        _meta.DeleteMany(x => x.CandidateId != keepCandidateId);
    }

    public void Dispose() => _db.Dispose();
}
