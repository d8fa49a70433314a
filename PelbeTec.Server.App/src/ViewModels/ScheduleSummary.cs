namespace PelbeTec.Server.App.ViewModels;

/// <summary>The read-only summary card beside the schedule editor: the subject
/// title, the room text and the candidate count.</summary>
public sealed record ScheduleSummary(string SubjectTitle, string Rooms, int CandidateCount);
