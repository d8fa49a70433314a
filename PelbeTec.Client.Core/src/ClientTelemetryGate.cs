namespace PelbeTec.Client.Core;

/// <summary>
/// Process-wide gate for the client -> server telemetry channel.
/// Telemetry may be sent only while a server connection is live; the <see cref="Ticket"/>
/// is a process global too.
/// </summary>
public static class ClientTelemetryGate
{
    /// <summary>
    /// Volatile so a disconnect on one thread is seen by telemetry senders on another without
    /// locking.
    /// </summary>
    static volatile string? _baseUrl;
    public static volatile string? Ticket;

    /// <summary>Enable telemetry for the given server connection.</summary>
    public static void SetConnected(string baseUrl) => _baseUrl = baseUrl;

    /// <summary>Disable telemetry.</summary>
    public static void SetDisconnected() => _baseUrl = null;

    /// <summary>Endpoint built from the CURRENT connection at call time; null when not connected.</summary>
    public static string? Endpoint =>
        string.IsNullOrEmpty(_baseUrl) ? null : _baseUrl!.TrimEnd('/') + "/telemetry/client";
}
