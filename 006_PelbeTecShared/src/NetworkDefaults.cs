namespace PelbeTec.Shared;

/// <summary>Addresses the client and the exam server agree on.</summary>
public static class NetworkDefaults
{
    /// <summary>Path the exam server maps its SignalR hub at.</summary>
    public const string HubPath = "/hubs/exam";

    public static string HubUrl(string host, int port) => $"http://{host}:{port}{HubPath}";
}
