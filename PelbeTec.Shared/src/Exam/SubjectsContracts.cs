namespace PelbeTec.Shared.Exam;

/// <summary>Một dòng màn "Môn thi của tôi". CanEnter: đã vào làm được (chỉ vào lại khi LEFT).</summary>
public sealed record SubjectListItemDto(
    int SubjectId,
    long CandidateId,
    string Title,
    string Sbd,
    string RoomName,
    string SubjectStatus,      // notStarted | ongoing | closed
    string CandidateStatus,
    double? Score,
    DateTime? StartUtc,
    bool CanEnter,
    bool CanViewResult,
    // Đã đăng nhập học sinh, phòng khả dụng nhưng chưa tới giờ bắt đầu → hiện "Vào chờ".
    bool CanWait = false,
    DateTime? ScheduledStartUtc = null);

/// <summary>
/// Ok reports whether the lookup succeeded and Message carries its accompanying text; Subjects
/// holds one SubjectListItemDto per subject row.
/// </summary>
public sealed record MySubjectsResult(bool Ok, string Message,
    IReadOnlyList<SubjectListItemDto> Subjects);
