using Microsoft.AspNetCore.SignalR.Client;

namespace PelbeTec.Client.Core;

/// <summary>
/// Retry policy that NEVER gives up — unlike the SDK default, which stops after 4
/// attempts and then sets the connection state to Disconnected permanently.
/// We need infinite retry on the candidate's workstation because a transient network
/// hiccup must not require manual restart.
/// </summary>
public sealed class InfiniteRetryPolicy : IRetryPolicy
{
    public const int MaxJitterMs = 3000;

    /// <summary>
    /// Never returns null, so the client keeps reconnecting; the delay grows 0, 2, 5, then a steady
    /// 10 s, each plus up to 3 s of random jitter.
    /// </summary>
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        var baseDelay = BaseDelay(retryContext.PreviousRetryCount);
        // Upper bound of Next is exclusive, so +1 makes MaxJitterMs itself reachable; jitter
        // spreads many workstations reconnecting at once.
        var jitter = TimeSpan.FromMilliseconds(System.Random.Shared.Next(0, MaxJitterMs + 1));
        return baseDelay + jitter;
    }

    /// <summary>
    /// Any count of 3 or more caps at 10 s, so a long outage is retried every 10 to 13 s.
    /// </summary>
    private static TimeSpan BaseDelay(long previousRetryCount) => previousRetryCount switch
    {
        0 => TimeSpan.Zero,
        1 => TimeSpan.FromSeconds(2),
        2 => TimeSpan.FromSeconds(5),
        _ => TimeSpan.FromSeconds(10)
    };
}
