using System.Net;
using System.Net.Sockets;
using PelbeTec.Shared;
using PelbeTec.Shared.Discovery;

namespace PelbeTec.Server.Core.Discovery;

/// <summary>
/// Answers UDP discovery broadcasts on port 45454 with an encoded offer built fresh for each
/// request; the listener runs in the background from Start until DisposeAsync.
/// </summary>
public sealed class DiscoveryResponder : IAsyncDisposable
{
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private readonly Func<ServerOffer> _offerFactory;
    private readonly Action<string>? _log;

    // `offerFactory` is consulted per-DISCOVER so the offer always reflects
    // the server's current LAN address (in case the admin changed networks).
    public DiscoveryResponder(Func<ServerOffer> offerFactory, Action<string>? log = null)
    {
        _offerFactory = offerFactory;
        _log = log;
    }

    public void Start()
    {
        _udp = new UdpClient(AddressFamily.InterNetwork);
        // ReuseAddress is set before Bind so the fixed port can still be bound when another socket
        // on this host holds it.
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryProtocol.Port));
        _udp.EnableBroadcast = true;
        _cts = new CancellationTokenSource();
        // Fire-and-forget: ListenAsync catches its own exceptions, and Start returns while the
        // listener keeps running.
        _ = ListenAsync(_cts.Token);
        _log?.Invoke(Loc.F("core.udp_discovery_is_listening_on_port", DiscoveryProtocol.Port));
    }

    private async Task ListenAsync(CancellationToken ct)
    {
        var udp = _udp!;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var res = await udp.ReceiveAsync(ct);
                // Datagrams that are not discover requests are dropped silently, so other traffic
                // on the port gets no reply.
                if (!DiscoveryProtocol.IsDiscover(res.Buffer)) continue;
                var reply = DiscoveryProtocol.EncodeOffer(_offerFactory());
                await udp.SendAsync(reply, reply.Length, res.RemoteEndPoint);
            }
            catch (OperationCanceledException) { break; }
            // Disposed by DisposeAsync while a receive is pending: stop listening cleanly.
            catch (ObjectDisposedException) { break; }
            // One malformed/error datagram must not stop discovery (nor
            // root discovery as an unobserved background exception).
            catch (SocketException) { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel runs before the socket is disposed so a pending receive ends through the
        // cancellation path.
        try { _cts?.Cancel(); } catch { }
        _udp?.Dispose();
        _cts?.Dispose();
        await Task.CompletedTask;
    }
}
