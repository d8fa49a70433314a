using System.Text;
using System.Text.Json;

namespace PelbeTec.Shared.Discovery;

/// <summary>Shared discovery helpers used by client and server.</summary>
public static class DiscoveryProtocol
{
    /// <summary>Port used by discovery.</summary>
    public const int Port = 45454;
    /// <summary>Discovery protocol version.</summary>
    public const string Version = "1";
    /// <summary>Magic request sent by clients looking for a server.</summary>
    public const string DiscoverMagic = "PELBETEC_DISCOVER_V1";
    /// <summary>Magic prefix used in server offers.</summary>
    public const string OfferMagic = "PELBETEC_OFFER_V1";

    public static byte[] EncodeDiscover() => Encoding.UTF8.GetBytes(DiscoverMagic);

    /// <summary>
    /// Decodes the whole datagram but checks only the prefix, so any bytes after the magic are
    /// ignored.
    /// </summary>
    public static bool IsDiscover(ReadOnlySpan<byte> data)
        => Encoding.UTF8.GetString(data).StartsWith(DiscoverMagic, StringComparison.Ordinal);

    public static byte[] EncodeOffer(ServerOffer offer)
    {
        string json = JsonSerializer.Serialize(offer);
        // The layout is magic, newline, JSON. TryDecodeOffer splits at the first newline, so the
        // magic must never contain one.
        return Encoding.UTF8.GetBytes(OfferMagic + "\n" + json);
    }

    public static ServerOffer? TryDecodeOffer(byte[] data)
    {
        string text = Encoding.UTF8.GetString(data);
        if (!text.StartsWith(OfferMagic, StringComparison.Ordinal)) return null;
        int nl = text.IndexOf('\n');
        // A missing newline, or nothing after it, returns null instead of trying to parse an empty
        // body.
        if (nl < 0 || nl + 1 >= text.Length) return null;
        try
        {
            return JsonSerializer.Deserialize<ServerOffer>(text.AsSpan(nl + 1));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

public sealed record ServerOffer(string Name, string Host, int Port, string ExamName, string Version);
