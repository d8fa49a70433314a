/*
 * Finds servers by sending a UDP discovery request to the broadcast address, or to one host named
 * by an environment variable, and collecting decoded offers until the timeout or the caller's
 * token cancels. A background task sends up to three times while replies are read; undecodable
 * replies are dropped, and repeats from one host and port keep only the latest.
 */
using System.Net;
using System.Net.Sockets;
using PelbeTec.Shared.Discovery;

namespace PelbeTec.Client.Core;

public sealed class ServerDiscoveryClient
{
    public async Task<IReadOnlyList<ServerOffer>> DiscoverAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.EnableBroadcast = true;
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        // Port 0 takes an ephemeral port, which is where replies arrive.
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        // PELBETEC_DISCOVERY_HOST points the request at one host (127.0.0.1 on a single machine).
        var host = Environment.GetEnvironmentVariable("PELBETEC_DISCOVERY_HOST");
        var target = new IPEndPoint(string.IsNullOrWhiteSpace(host) ? IPAddress.Broadcast : IPAddress.Parse(host), DiscoveryProtocol.Port);
        var discover = DiscoveryProtocol.EncodeDiscover();

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);

        // Re-broadcast every 200 ms for the first 600 ms, in case the first packet
        // was lost or arrived before the server's transport was bound.
        var sender = Task.Run(async () =>
        {
            for (var i = 0; i < 3 && !timeoutCts.IsCancellationRequested; i++)
            {
                try { await udp.SendAsync(discover, discover.Length, target); }
                catch { }
                try { await Task.Delay(200, timeoutCts.Token); } catch { break; }
            }
        }, timeoutCts.Token);

        var found = new Dictionary<string, ServerOffer>();
        try
        {
            while (true)
            {
                // Cancellation by timeout or by ct ends this loop through
                // OperationCanceledException, its normal exit.
                var r = await udp.ReceiveAsync(timeoutCts.Token);
                var offer = DiscoveryProtocol.TryDecodeOffer(r.Buffer);
                if (offer is not null)
                    found[$"{offer.Host}:{offer.Port}"] = offer;
            }
        }
        catch (OperationCanceledException) { }
        // Waiting for the sender keeps the socket alive until any send in flight finishes.
        try { await sender; } catch { }
        return found.Values.ToList();
    }
}
