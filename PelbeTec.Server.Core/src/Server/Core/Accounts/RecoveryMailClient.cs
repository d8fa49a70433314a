/*
 * Sends password-reset codes by posting JSON to a mail endpoint. An environment variable can
 * override the endpoint. It also masks and validates addresses for display and input checks.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using PelbeTec.Shared;

namespace PelbeTec.Server.Core.Accounts;

public sealed record MailSendResult(bool Success, string? Reason);

/// <summary>
/// Sends a password-reset code to an account's address through the product's mail service
/// (POST JSON <c>{to, code}</c>); <c>PELBETEC_MAIL_URL</c> points it elsewhere.
/// </summary>
public sealed class RecoveryMailClient
{
    /// <summary>
    /// One shared client for all calls, with each send limited to 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static string Endpoint =>
        Environment.GetEnvironmentVariable("PELBETEC_MAIL_URL") is { Length: > 0 } url ? url : SiteUrls.App + "/api/recovery-mail";

    public async Task<MailSendResult> SendCodeAsync(string email, string code)
    {
        try
        {
            // Any failure, including a timeout or a network error, becomes a failed result with
            // the exception message, not a throw. A non-success status gives a reason such as "404
            // Not Found".
            using var resp = await Http.PostAsJsonAsync(Endpoint, new { to = email, code });
            return resp.IsSuccessStatusCode ? new(true, null) : new(false, $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
        }
        catch (Exception ex) { return new(false, ex.Message); }
    }

    /// <summary>"teacher@school.edu" → "t•••••@school.edu".</summary>
    public static string MaskEmail(string email)
    {
        var at = email.IndexOf('@');
        return at <= 1 ? email : email[0] + new string('•', at - 1) + email[at..];
    }

    /// <summary>
    /// Trims first, then requires one '@' with no spaces and a dot in the domain part.
    /// </summary>
    public static bool IsValidEmail(string? email) =>
        !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
}
