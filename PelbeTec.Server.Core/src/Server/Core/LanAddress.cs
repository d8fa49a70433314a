using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PelbeTec.Server.Core;

public static class LanAddress
{
    /// <summary>
    /// The IPv4 address candidates reach this machine on: an interface that is up, not loopback,
    /// preferring one with a gateway; 127.0.0.1 when there is none.
    /// </summary>
    public static string GetLocalIPv4()
    {
        var found = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetIPProperties())
            .SelectMany(p => p.UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => (Ip: a.Address.ToString(), Gateway: p.GatewayAddresses.Count > 0)))
            .OrderByDescending(x => x.Gateway)
            .FirstOrDefault();
        return found.Ip ?? "127.0.0.1";
    }
}
