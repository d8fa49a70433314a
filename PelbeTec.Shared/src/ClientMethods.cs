/*
 * Named string constants, each value spelled exactly like its identifier, so code on both sides
 * can refer to the same method name without repeating the literal.
 */
namespace PelbeTec.Shared;

public static class ClientMethods
{
    /// <summary>
    /// Keep the strings stable; a reader of these names matches them as ordinal text.
    /// </summary>
    public const string ServerLog = "ServerLog";
    public const string ForceCollect = "ForceCollect";
    public const string TimeAdjusted = "TimeAdjusted";
    public const string SessionTakenOver = "SessionTakenOver";
    public const string Message = "Message";
    public const string Suspended = "Suspended";
    public const string SubjectStateChanged = "SubjectStateChanged";
    public const string ExitApproved = "ExitApproved";
    public const string QuestionUpdated = "QuestionUpdated";
    public const string AssetManifestChanged = "AssetManifestChanged";
    public const string MySubjectsChanged = "MySubjectsChanged";
}
