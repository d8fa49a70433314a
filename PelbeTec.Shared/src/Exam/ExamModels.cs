using System.Text.Json;

using PelbeTec.Shared.Time;

namespace PelbeTec.Shared.Exam;

/// <summary>
/// One part (paper or section) of a candidate's exam, as the device sees it:
/// which questions to show, which HTML to render and the duration the
/// countdown uses once this part begins.
/// </summary>
/// <param name="Html">
/// The candidate-facing paper (the part's stored <c>paper.html</c>). The paper bakes the
/// answer key inline so it works offline; the device sanitises it before display.
/// </param>
public sealed record ExamPartDto(string Name, int DurationSec, IReadOnlyList<int> QuestionIds, string? Html = null);

/// <summary>
/// How an exam replays on the candidate's device over its normally flowing duration
/// — the resolved form of <c>ExamDisplayMode</c>, carried on the exam config.
/// </summary>
public sealed record ExamDisplayDto(
    ExamDisplayMode Mode,
    /// <summary><see cref="ExamDisplayMode.Question"/>: seconds on each slide.</summary>
    int PerQuestionSec,
    /// <summary>
    /// The parts in candidate order — <see cref="ExamDisplayMode.Part"/> reveals them one at a time.
    /// <c>null</c> (from a config written before display modes) means the paper's declared order.
    /// </summary>
    IReadOnlyList<ExamPartDto>? Parts);

/// <summary>
/// Everything one candidate needs: name, subject, which questions, and whatever they've already saved.
/// </summary>
public sealed record ExamPaperDto(
    long CandidateId,
    string CandidateName,
    string SubjectTitle,
    SubjectTimeInfo Time,
    DateTime? CandidateStartUtc,
    IReadOnlyList<QuestionDto> Questions,
    IReadOnlyList<SavedAnswerDto> SavedAnswers,
    /// <summary>
    /// How the exam replays on screen over its flowing duration; <c>null</c> = one
    /// continuous page. Full papers (which own their own clock) let the candidate
    /// browse this same paper; part papers never download offline, so cannot.
    /// </summary>
    ExamDisplayDto? Display = null,
    /// <summary>
    /// Whether the candidate's device is locked into the exam app: the embedded
    /// artefact viewer loses its external-link / URL-bar affordances and runs
    /// through the kiosk page. <c>false</c> for downloaded papers — offline dev
    /// or accommodated attempts, where the device stays the candidate's own.
    /// </summary>
    bool KioskMode = true,
    /// <summary>
    /// The subject's <c>ResultExportKey</c> when (and only when) this candidate is on
    /// the subject's crypto-shred retention list — then the device sealed their
    /// responses under it so a later shred makes them unreadable. <c>null</c> for
    /// candidates off the list (plain JSON responses).
    /// </summary>
    string? ExportKey = null,
    /// <summary>
    /// Which attempt this device was handed the exam for — 0 until a supervisor
    /// releases it. Captured digital responses are stamped with it (the exports
    /// carry it as an <c>attempt</c> column, blank for 0) so attempts stay apart.
    /// </summary>
    int Attempt = 1,
    /// <summary>
    /// A second per-candidate random secret the server sealed into this paper (it
    /// never puts them in the subject-wide config). Used only to key-wrap, device-side,
    /// the spare-activation vault — see <see cref="PelbeTec.Shared.Access.ExamProvisionedPayload.ReleasePin"/>.
    /// </summary>
    string? ReleasePin = null,
    /// <summary>
    /// This candidate's practical computational attempt session, when their
    /// visible paper contains practical quiz questions. Item order is the
    /// per-candidate backend —> browser question placement order.
    /// </summary>
    PracticalSessionDto? Practical = null,
    /// <summary>
    /// Logical resource path to store-asset key, for one-time offline prefetch.
    /// Additive; older IndexedDB papers deserialise this as null and simply
    /// rely on the response cache opportunistically.
    /// </summary>
    IReadOnlyDictionary<string, string>? AssetKeys = null,
    string? AssetVersion = null);

/// <summary>Claim a code — the code IS the credential; no account, no login.</summary>
public sealed record JoinExamResult(bool Ok, string Message, ExamPaperDto? Paper);
