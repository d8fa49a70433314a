namespace PelbeTec.Server.Core.Content;

/// <summary>
/// Metadata record for one exam subject (configuration details, runtime schedule markers, and pass grading).
/// </summary>
public sealed class SubjectRecord
{
    /// <summary>Subject database identification number.</summary>
    public required int Id { get; init; }

    /// <summary>Display name of the subject.</summary>
    public required string Title { get; init; }

    /// <summary>Time-based running schedule info.</summary>
    public required PelbeTec.Shared.Time.SubjectTimeInfo Time { get; set; }

    /// <summary>Current status of the subject.</summary>
    public required string Status { get; set; }

    /// <summary>Timestamp (UTC) marking the last valid login time.</summary>
    public DateTime? LatestJoinUtc { get; set; }

    /// <summary>Minimum pass threshold score.</summary>
    public double PassScore { get; set; }

    /// <summary>Maximum potential score value.</summary>
    public double MaxScore { get; set; }

    /// <summary>Score rounding mode flag.</summary>
    public int RoundRule { get; set; }

    /// <summary>Option for how questions are displayed.</summary>
    public int DisplayLayout { get; set; }

    /// <summary>Flag to determine if practical test mode is active.</summary>
    public bool PracticalMode { get; set; }

    /// <summary>Patterns for file or folder names to exclude in submissions.</summary>
    public string? IgnorePatterns { get; set; }

    /// <summary>Enables or disables kiosk lockdown mode in client application.</summary>
    public bool KioskMode { get; set; } = true;

    /// <summary>Whether candidates are shown their score.</summary>
    public int ViewScore { get; set; } = 1;

    /// <summary>Number of decimal points to keep in score display.</summary>
    public int RoundDigit { get; set; } = 2;

    /// <summary>Automatic draft upload interval in seconds.</summary>
    public int AutosaveSec { get; set; } = 60;

    /// <summary>Maximum allowed upload size in megabytes.</summary>
    public int MaxFileMb { get; set; } = 50;
}

/// <summary>
/// Candidate profile record enrolled under a subject and test instance.
/// </summary>
public sealed class CandidateRecord
{
    /// <summary>Candidate unique database identifier.</summary>
    public required long Id { get; init; }

    /// <summary>Primary candidate number (SBD).</summary>
    public required string Sbd { get; init; }

    /// <summary>Candidate's complete name.</summary>
    public required string FullName { get; init; }

    /// <summary>Subject identification binding.</summary>
    public required int SubjectId { get; init; }

    /// <summary>Identifier of the test instance.</summary>
    public required int TestId { get; set; }

    /// <summary>Timestamp marking test start.</summary>
    public DateTime? StartUtc { get; set; }

    /// <summary>Timestamp marking candidate submission.</summary>
    public DateTime? FinishedUtc { get; set; }

    /// <summary>Calculated score.</summary>
    public double? Score { get; set; }

    /// <summary>Original unadjusted score.</summary>
    public double? RawScore { get; set; }

    /// <summary>Original unadjusted points total.</summary>
    public double? RawMax { get; set; }

    /// <summary>Percentage equivalent score.</summary>
    public double? Percent { get; set; }

    /// <summary>Integer mark deduction score.</summary>
    public int Penalty { get; set; }

    /// <summary>Justification for mark penalty.</summary>
    public string? PenaltyReason { get; set; }

    /// <summary>Bonus time seconds added.</summary>
    public int ExtraSeconds { get; set; }

    /// <summary>Bound test room linkage.</summary>
    public int? RoomId { get; set; }

    /// <summary>Bound seat number identification.</summary>
    public string? SeatNo { get; set; }

    /// <summary>Associated profile student database ID.</summary>
    public int? StudentId { get; set; }

    /// <summary>Bound test shift slot ID.</summary>
    public int? SlotId { get; set; }

    /// <summary>Participation status.</summary>
    public string Status { get; set; } = "NotLogin";

    /// <summary>
    /// Defaults to an empty string rather than null, so a candidate with no linked student code
    /// still carries a non-null value. Readers can compare or display it without a null check, but
    /// an empty value cannot be told apart from a code that was stored as empty.
    /// </summary>
    public string StudentCode { get; set; } = "";

    /// <summary>The linked student's code, under the name seating sorts by.</summary>
    public string Code => StudentCode;

    /// <summary>Writes a graded paper's raw score, maximum, converted score and percent at once.</summary>
    public PaperStats Result
    {
        set { RawScore = value.Raw; RawMax = value.RawMax; Score = value.Converted; Percent = value.Percent; }
    }
}

/// <summary>
/// Examination venue facility profile.
/// </summary>
public sealed class RoomRecord
{
    /// <summary>Database identification number.</summary>
    public required int Id { get; init; }

    /// <summary>Venue name.</summary>
    public required string Name { get; init; }

    /// <summary>Venue student maximum capacity.</summary>
    public int Capacity { get; set; }

    /// <summary>Venue login password.</summary>
    public string? Password { get; set; }

    /// <summary>Number of classroom grid rows.</summary>
    public int Rows { get; set; }

    /// <summary>Number of classroom grid columns.</summary>
    public int Cols { get; set; }

    /// <summary>Classroom grid layout mapping description.</summary>
    public string? Layout { get; set; }
}

/// <summary>
/// Venue shift/session timing slot definition.
/// </summary>
public sealed class SlotRecord
{
    /// <summary>Database identification number.</summary>
    public required int Id { get; init; }

    /// <summary>Name of the examination shift.</summary>
    public required string Name { get; init; }

    /// <summary>Calendar date formatted string.</summary>
    public string? SlotDate { get; set; }

    /// <summary>Clock time string.</summary>
    public string? SlotTime { get; set; }
}

/// <summary>
/// Scheduling linkage mapping record definition.
/// </summary>
public sealed class ScheduleRecord
{
    /// <summary>Database identification number.</summary>
    public required int Id { get; init; }

    /// <summary>Subject identifier.</summary>
    public required int SubjectId { get; init; }

    /// <summary>Bound examination venue identifier.</summary>
    public required int RoomId { get; init; }

    /// <summary>Bound examination shift identifier.</summary>
    public int? SlotId { get; init; }

    /// <summary>Specific test session login password.</summary>
    public string? Password { get; set; }
}

/// <summary>
/// Profile details for examination candidates.
/// </summary>
public sealed class StudentRecord
{
    /// <summary>Student database identification number.</summary>
    public required int Id { get; init; }

    /// <summary>Official student code string.</summary>
    public required string Code { get; init; }

    /// <summary>Provisioned student login password.</summary>
    public string? Password { get; set; }

    /// <summary>Student date of birth string.</summary>
    public string? Birthday { get; set; }

    /// <summary>Student gender designation.</summary>
    public string? Gender { get; set; }

    /// <summary>
    /// Defaults to an empty string rather than null, unlike the other optional profile fields here,
    /// which stay nullable. Code that reads a student's name therefore never meets null, and a
    /// missing name shows up as an empty string.
    /// </summary>
    public string FullName { get; set; } = "";
}
