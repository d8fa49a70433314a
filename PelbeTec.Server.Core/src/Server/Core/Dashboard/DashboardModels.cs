/*
 * Immutable records carry the proctor dashboard's view of an exam: per-subject counts and state,
 * per-candidate rows, a summary of subjects with session totals, and a student-by-subject result
 * grid. ExamStatus names the three candidate status strings the dashboard counts.
 */
namespace PelbeTec.Server.Core.Dashboard;

/// <summary>Candidate status values as stored in <c>candidate.status</c>.</summary>
public static class ExamStatus
{
    /// <summary>
    /// The hub compares candidate status with these same literals, and also with Suspension and
    /// Absent, which have no constant here.
    /// </summary>
    public const string NotLogin = "NotLogin";
    public const string Testing = "Testing";
    public const string Finished = "Finished";
}

public sealed record DashboardSnapshot(IReadOnlyList<DashboardSubject> Subjects, IReadOnlyList<DashboardCandidate> Candidates);

public sealed record DashboardCandidate(long Id, string Sbd, string FullName, int SubjectId, string SubjectTitle, string Status,
    int Answered, int Expected, bool Online, double? Score, int? RoomId, string RoomName, int ExtraSeconds, int? SlotId,
    string SlotName, string SeatNo, string TestName, string Code, bool HasPassword, string Password, string Birthday,
    string Gender, int DurationMin, int ScoreDigits, int Penalty, double? SumScore);

public sealed record DashboardSubject(int Id, string Title, int Total, int NotLogin, int Testing, int Finished, int Online,
    int OfflineTesting, string Status, int DurationMin, string ModeText, int ExtraMin, bool Published, bool CanStart,
    string Why, int PrefetchReady);

public sealed record SubjectsOverview(IReadOnlyList<DashboardSubject> Subjects, int Total, int Online, int Unassigned, int Offline);

/// <summary>Students × subjects: one cell text per subject, in the order of <see cref="Subjects"/>.</summary>
public sealed record ResultMatrix(IReadOnlyList<string> Subjects, IReadOnlyList<MatrixStudentRow> Students);

/// <summary>
/// Cells are matched to ResultMatrix.Subjects by index, so each row needs one cell per subject, in
/// that same order.
/// </summary>
public sealed record MatrixStudentRow(string Code, string Name, IReadOnlyList<string> Cells);
