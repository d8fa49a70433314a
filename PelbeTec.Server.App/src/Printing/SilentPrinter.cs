/*
 * Prints HTML by writing it to a temporary file and handing that file to lp, for a queue that
 * lpstat -e lists. A printer missing from that list gives PrinterUnavailable before any file is
 * written. Both tools run through RunAsync, which returns the exit code and combined output, or -1
 * and the exception message when the tool cannot start.
 */
using System.Diagnostics;

namespace PelbeTec.Server.App.Printing;

public enum PrintOutcome { Printed, Failed, PrinterUnavailable }

public sealed record PrintResult(bool Ok, string Message, PrintOutcome Outcome);

/// <summary>
/// Prints without a dialog through the system's print spooler (CUPS: <c>lpstat</c> lists the
/// queues, <c>lp</c> submits a job).
/// </summary>
public static class SilentPrinter
{
    public static async Task<IReadOnlyList<string>> ListPrintersAsync()
    {
        var (code, output) = await RunAsync("lpstat", "-e");
        return code == 0
            ? output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : [];
    }

    public static async Task<PrintResult> PrintHtmlAsync(string html, string printer, bool landscape)
    {
        // When lpstat fails the list is empty, so every printer counts as unavailable.
        if (!(await ListPrintersAsync()).Contains(printer))
            return new(false, printer, PrintOutcome.PrinterUnavailable);
        var file = Path.Combine(Path.GetTempPath(), $"pelbetec-print-{Guid.NewGuid():N}.html");
        await File.WriteAllTextAsync(file, html);
        // The temporary file is deleted in the finally block once lp returns, whatever its
        // outcome.
        try
        {
            var args = new List<string> { "-d", printer };
            if (landscape) args.AddRange(["-o", "landscape"]);
            args.Add(file);
            var (code, output) = await RunAsync("lp", [.. args]);
            return code == 0 ? new(true, output.Trim(), PrintOutcome.Printed) : new(false, output.Trim(), PrintOutcome.Failed);
        }
        finally { File.Delete(file); }
    }

    private static async Task<(int Code, string Output)> RunAsync(string exe, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Standard output is read while standard error is drained, so neither pipe can fill
            // and stall the process.
            var outTask = p.StandardOutput.ReadToEndAsync();
            var err = await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return (p.ExitCode, await outTask + err);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }
}
