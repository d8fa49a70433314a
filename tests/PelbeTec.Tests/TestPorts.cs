using System.Net;
using System.Net.Sockets;

namespace PelbeTec.Tests;

internal static class TestPorts
{
    /// <summary>A TCP port of 127.0.0.1 that was free a moment ago.</summary>
    public static int Free()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
}
