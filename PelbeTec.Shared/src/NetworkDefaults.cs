namespace PelbeTec.Shared;

/// <summary>Addresses the client and the exam server agree on.</summary>
public static class NetworkDefaults
{
    /// <summary>Path the exam server maps its SignalR hub at.</summary>
    public const string HubPath = "/hubs/exam";

    public static string HubUrl(string host, int port) => $"http://{host}:{port}{HubPath}";

    /// <summary>The exam server's port: <c>PELBETEC_PORT</c> when it is set, else 5000.</summary>
    public static int ServerPort => int.TryParse(Environment.GetEnvironmentVariable("PELBETEC_PORT"), out var port) ? port : 5000;
}
