namespace PelbeTec.Telemetry;

/// <summary>Who is sending, and where to: read by the queue when rows are made and by the flusher on each send.</summary>
public sealed class TelemetryContext
{
    public string App { get; init; } = "";
    public string Version { get; init; } = "";
    public Func<string> MachineId { get; init; } = () => Environment.MachineName;
    /// <summary>Bearer ticket for the endpoint, if any.</summary>
    public Func<string?> Token { get; init; } = () => null;
    /// <summary>Where queued rows are posted; null while there is nowhere to send.</summary>
    public Func<string?> Endpoint { get; init; } = () => null;
}

/// <summary>One queued event, in the shape it is stored and sent.</summary>
public sealed class TelemetryRow
{
    public string EventId { get; set; } = "";
    public string Type { get; set; } = "";
    public string App { get; set; } = "";
    public string Version { get; set; } = "";
    public string Os { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string? LicenseKey { get; set; }
    public string TsLocal { get; set; } = "";
    public int DatePart { get; set; }
    public int Count { get; set; } = 1;
    public string PropsJson { get; set; } = "{}";
}
