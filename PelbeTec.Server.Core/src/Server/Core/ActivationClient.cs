namespace PelbeTec.Server.Core;

// Stand-in: the licence server this client talks to is not rebuilt. Revalidation never reaches a
// server, so it always refuses and leaves the installed licence (if any) as it is.

public enum RevalidateOutcome { NoToken, Refused, PolicyRevoked }

public sealed record RevalidateResult(RevalidateOutcome Outcome, string Reason, string PreviousPlan);

public sealed class ActivationClient
{
    /// <summary>Re-checks the installed token with the licence server; there is no server, so it refuses.</summary>
    public Task<RevalidateResult> RevalidateAsync()
    {
        var lic = LicenseService.Shared;
        var outcome = lic.RawToken is null ? RevalidateOutcome.NoToken : RevalidateOutcome.Refused;
        return Task.FromResult(new RevalidateResult(outcome, PelbeTec.Shared.Loc.T("core.license_server_unreachable"), lic.PlanName));
    }
}
