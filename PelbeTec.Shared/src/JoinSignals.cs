namespace PelbeTec.Shared;

/// <summary>Reason strings signalling a pending switch or a denied switch when joining.</summary>
public static class JoinSignals
{
    /// <summary>
    /// These are sent as reason strings, so a real reason must never equal either value.
    /// </summary>
    public const string SwitchPending = "__SWITCH_PENDING__";
    public const string SwitchDenied = "__SWITCH_DENIED__";
}
