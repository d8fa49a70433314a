using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using PelbeTec.Server.App.Reports;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Printing;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.Printing;

/// <summary>
/// Listens to ExamServer.CandidateFinalized and prints each candidate's answer
/// sheet to the configured printer in the background.
///
/// Submissions are quiet-time batched first. One UI-thread timer then wakes up
/// several times a second to move due entries from the batcher into owned print
/// jobs and start at most one of those jobs at a time. A job keeps its SBD ids,
/// so a retry rebuilds everything still pending from the DB instead of sharing
/// mutable state with the background print task.
///
/// A batch whose HTML would exceed MaxHtmlChars is split into two smaller
/// batches rather than printed as one oversized document.
/// </summary>
public sealed class AnswerSheetAutoPrinter
{
    public event System.Action? StatusChanged;

    /// <summary>Successfully printed during this run. Reset when the teacher opens a new exam window.</summary>
    public int PrintedCount { get; private set; }

    /// <summary>Finalized but not yet printed, including jobs waiting for retry.</summary>
    public int WaitingCount => _batcher.Count + _jobs.Sum(j => j.Ids.Count) + (_running?.Ids.Count ?? 0);

    /// <summary>Jobs whose last attempt failed.</summary>
    public int FailedCount => _jobs.Where(j => j.Attempts > 0).Sum(j => j.Ids.Count);

    /// <summary>Most recent printing problem, null once a retry succeeds.</summary>
    public string? LastError { get; private set; }

    /// <summary>Unfinished ids restored from a previous process.</summary>
    public IReadOnlyList<long> PreviousPending { get; private set; }

    private const int MaxHtmlChars = 700_000;
    private const int MaxErrorRetries = 3;
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(20);

    private sealed class PrintJob
    {
        public PrintJob(List<long> ids) => Ids = ids;
        public List<long> Ids { get; }
        public int Attempts { get; init; }
        public DateTime NotBeforeUtc { get; set; }
    }

    private readonly ExamServer _server;
    private readonly List<PrintJob> _jobs = [];
    private readonly AutoPrintLog _log;
    // The UI thread absorbs the burst. Persistence/conversion and every printer
    // call belong to one running job, so the queue stays FIFO and easy to drain.
    private readonly PrintBatcher _batcher;
    private readonly DispatcherTimer _timer;
    private PrintJob? _running;
    /// <summary>
    /// This is volatile because OnFinalized can be raised off the UI thread while DrainAsync or
    /// Detach sets the flag.
    /// </summary>
    private volatile bool _closing;
    private bool _stopPrinting;

    public AnswerSheetAutoPrinter(ExamServer server)
    {
        _server = server;
        _log = new AutoPrintLog(server.ExamDirectory);

        // The log is read once at construction time. Later MarkPending calls in this run are not
        // added to this list.
        PreviousPending = _log.PendingIds();

        AutoPrintSettings s = AutoPrintSettings.Current;
        _batcher = new PrintBatcher(
            TimeSpan.FromSeconds(s.QuietSeconds),
            TimeSpan.FromSeconds(s.MaxWaitSeconds),
            s.MaxBatch);

        _server.State.CandidateFinalized += OnFinalized;
        AutoPrintSettings.Changed += OnSettingsChanged;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Pump();
        _timer.Start();
    }

    // -- public surface used by the settings window ------------------------

    public void RetryNow()
    {
        foreach (PrintJob job in _jobs)
        {
            job.NotBeforeUtc = DateTime.MinValue;
        }
        Pump();
    }

    /// <summary>Queues ids saved by a previous session.</summary>
    public void PrintPreviousPending()
    {
        // Chunking by MaxBatch keeps restored work in job sizes similar to fresh batches. Enqueue
        // skips empty chunks.
        foreach (long[] chunk in PreviousPending.Chunk(AutoPrintSettings.Current.MaxBatch))
        {
            Enqueue(chunk);
        }

        PreviousPending = [];
    }

    /// <summary>Removes interrupted work without inventing a print.</summary>
    public void DismissPreviousPending()
    {
        _log.ForgetFromPreviousSession(PreviousPending);
        _log.SaveIfDirty();
        PreviousPending = [];
    }

    // -- submission handling ------------------------------------------------

    private void OnFinalized(long candidateId)
    {
        if (!AutoPrintSettings.Current.Enabled)
        {
            return;
        }
        // Pending is journaled even while closing, so a finalization that arrives during shutdown
        // survives to the next run as PreviousPending.
        _log.MarkPending(candidateId);
        if (_closing)
        {
            return;
        }

        _batcher.Add(candidateId, DateTime.UtcNow);
        Dispatcher.UIThread.Post(RaiseStatus);
    }

    private void OnSettingsChanged()
    {
        AutoPrintSettings s = AutoPrintSettings.Current;
        _batcher.Configure(
            TimeSpan.FromSeconds(s.QuietSeconds),
            TimeSpan.FromSeconds(s.MaxWaitSeconds),
            s.MaxBatch);

        if (!s.Enabled)
        {
            // When printing is disabled, everything already batched is flushed into jobs. It is
            // not dropped, and whether it prints is decided when the job runs.
            Enqueue(_batcher.TakeAll());
        }
        else
        {
            // Re-enabling or improving the printer/org is a good moment to try
            // work that failed for a now-fixable reason.
            foreach (PrintJob job in _jobs)
            {
                job.NotBeforeUtc = DateTime.MinValue;
            }
        }

        RaiseStatus();
    }

    public int DiscardFailed()
    {
        List<PrintJob> failed = _jobs.Where(j => j.Attempts > 0).ToList();
        foreach (PrintJob job in failed)
        {
            _jobs.Remove(job);
            _log.Forget(job.Ids);
        }

        LastError = null;
        _log.SaveIfDirty();
        RaiseStatus();

        int discarded = failed.Sum(j => j.Ids.Count);
        if (discarded > 0)
        {
            _server.State.Log(Loc.F("srv.auto_print_answer_sheets_the_teacher", discarded));
        }
        return discarded;
    }

    // -- background work ------------------------------------------------------

    private void Pump()
    {
        if (_closing)
        {
            return;
        }

        // Pending marks from OnFinalized are persisted on every tick, at most about 500 ms late.
        _log.SaveIfDirty();
        Enqueue(_batcher.TakeDue(DateTime.UtcNow));

        if (_running != null)
        {
            return;
        }

        // Only one job runs at a time. The first due job in list order is taken, so a job in
        // backoff does not block later ones.
        PrintJob? job = _jobs.FirstOrDefault(j => j.NotBeforeUtc <= DateTime.UtcNow);
        if (job != null)
        {
            _ = RunAsync(job);
        }
    }

    private void Enqueue(IReadOnlyList<long> candidateIds)
    {
        if (candidateIds.Count == 0)
        {
            return;
        }

        _jobs.Add(new PrintJob(candidateIds.ToList()));
        RaiseStatus();
    }

    private async Task RunAsync(PrintJob job)
    {
        // The job is removed before awaiting, so the next Pump sees _running set and cannot start
        // it twice.
        _jobs.Remove(job);
        _running = job;
        RaiseStatus();

        try
        {
            await PrintJobAsync(job);
        }
        catch (Exception ex)
        {
            Program.LogCrash("auto-print", ex);
            // This path only handles exceptions from outside the per-group try. A throw inside
            // BuildGroups retries the whole job, not a subset.
            Retry(job.Ids, job.Attempts, ex.Message, false);
        }
        finally
        {
            _running = null;
            _log.SaveIfDirty();
            RaiseStatus();
        }
    }

    private async Task PrintJobAsync(PrintJob job)
    {
        AutoPrintSettings settings = AutoPrintSettings.Current;
        string? printer = settings.PrinterName;
        if (printer == null)
        {
            // Printer or license problems pass printerProblem = true, so they retry forever with
            // backoff and never reach the give-up state.
            Retry(job.Ids, job.Attempts, Loc.T("srv.no_printer_selected_settings_auto_print"), true);
            return;
        }
        if (!LicenseGate.CanExportReport)
        {
            Retry(job.Ids, job.Attempts, Loc.T("srv.the_current_license_plan_does_not"), true);
            return;
        }

        // Ids already printed or forgotten, for example by DiscardFailed or a dismissal, are
        // dropped here. An empty job then finishes without printing anything.
        List<long> ids = job.Ids.Where(_log.IsPending).ToList();
        if (ids.Count == 0)
        {
            return;
        }

        (List<PrintGroup> groups, List<long> unavailable) = await Task.Run(() => BuildGroups(ids));
        // The check runs after the possibly long BuildGroups. If shutdown stopped printing in the
        // meantime, nothing is forgotten or printed, so the ids stay pending for the next session.
        if (_stopPrinting)
        {
            // Deliberately leave these pending.
            return;
        }
        // Missing or unfinished candidates are removed from the journal without being printed, so
        // they never retry.
        _log.Forget(unavailable);

        foreach (PrintGroup group in groups)
        {
            if (_stopPrinting)
            {
                return;
            }

            try
            {
                PrintResult result = await SilentPrinter.PrintHtmlAsync(group.Html, printer, group.Landscape);

                if (result.Ok)
                {
                    _log.MarkPrinted(group.Ids);
                    PrintedCount += group.Ids.Count;
                    LastError = null;
                    _server.State.Log(Loc.F("srv.auto_print_answer_sheets_sheets_for",
                        group.Ids.Count, group.Subject, printer));
                }
                else
                {
                    // Only the failed group is retried. Groups that already printed stay marked,
                    // so a partial failure never reprints them.
                    Retry(group.Ids, job.Attempts, result.Message, result.Outcome == PrintOutcome.PrinterUnavailable);
                }
            }
            catch (Exception ex)
            {
                Program.LogCrash("auto-print", ex);
                Retry(group.Ids, job.Attempts, ex.Message, false);
            }
        }
    }

    /// <summary>
    /// Rebuilds the snapshot for each still-pending id from disk. Rows that are
    /// missing or not finished are skipped before any HTML generation reads them.
    /// </summary>
    private (List<PrintGroup> Groups, List<long> Unavailable) BuildGroups(IReadOnlyList<long> ids)
    {
        List<AnswerSheetDto> sheets = [];
        List<long> unavailable = [];
        foreach (long id in ids)
        {
            AnswerSheetDto? sheet = _server.AnswerSheet(id);
            // Only the exact status "Finished" qualifies. Any other status, or a null sheet,
            // counts as unavailable.
            if (sheet != null && sheet.Status is "Finished")
            {
                sheets.Add(sheet);
            }
            else
            {
                unavailable.Add(id);
            }
        }

        ReportDefinition def = ReportStore.LoadDefinition("answer-sheet")
            ?? AnswerSheetReport.DefaultDefinition();
        OrgConfig org = ReportStore.LoadOrg();
        bool landscape = def.PageSize == "A4-landscape";

        List<PrintGroup> groups = [];
        foreach (IGrouping<string, AnswerSheetDto> subjectGroup in sheets.GroupBy(s => s.SubjectTitle)
            .OrderBy(g => g.Key, StringComparer.CurrentCulture))
        {
            AddGroups(groups, subjectGroup.Key,
                subjectGroup.OrderBy(s => s.Sbd, StringComparer.Ordinal).ToList(),
                def, org, landscape);
        }

        return (groups, unavailable);
    }

    /// <summary>
    /// Builds one print group per subject batch. When one batch's HTML is too
    /// big, it is split into two halves and each half is built recursively
    /// until both fit or a single candidate is all that remains.
    /// </summary>
    private static void AddGroups(List<PrintGroup> groups, string subject,
        List<AnswerSheetDto> sheets, ReportDefinition definition, OrgConfig org, bool landscape)
    {
        AnswerSheetData data = new();
        data.Vars["MON"] = subject;
        // The date comes from local time at build time, so a retry on a later day prints the later
        // date.
        data.Vars["NGAY"] = DateTime.Now.ToString("dd/MM/yyyy");
        data.Candidates.AddRange(sheets);

        string html = AnswerSheetReport.Compile(definition, data, org);
        // For example, 9 oversized sheets split into 4 and 5, and then further if still too large.
        // A single sheet is always accepted, even if it is over MaxHtmlChars.
        if (sheets.Count > 1 && html.Length > MaxHtmlChars)
        {
            int half = sheets.Count / 2;
            AddGroups(groups, subject, sheets.GetRange(0, half), definition, org, landscape);
            AddGroups(groups, subject, sheets.GetRange(half, sheets.Count - half), definition, org, landscape);
            return;
        }

        groups.Add(new PrintGroup(subject, sheets.Select(s => s.Id).ToList(), html, landscape));
    }

    private void Retry(List<long> ids, int previousAttempts, string error, bool printerProblem)
    {
        // Each retry is a new job that carries the attempt count forward.
        PrintJob retry = new(ids) { Attempts = previousAttempts + 1 };
        // Backoff is 10 s, 20 s, 30 s, and so on, capped at 60 s. Non-printer errors give up on
        // the 3rd attempt: NotBeforeUtc is set to MaxValue, so only RetryNow or a settings change
        // starts the job again.
        bool givingUp = !printerProblem && retry.Attempts >= MaxErrorRetries;
        retry.NotBeforeUtc = givingUp
            ? DateTime.MaxValue
            : DateTime.UtcNow + TimeSpan.FromSeconds(Math.Min(60, 10 * retry.Attempts));
        _jobs.Add(retry);

        string display = givingUp
            ? Loc.F("srv.automatic_retries_stopped_click_the_auto", error)
            : error;

        // The log line is written only when the message changes, so repeated identical failures do
        // not flood the log.
        if (LastError != display)
        {
            _server.State.Log(Loc.F("srv.auto_print_answer_sheets_failed_sheets", ids.Count, display));
        }

        LastError = display;
    }

    private void RaiseStatus() => StatusChanged?.Invoke();

    /// <summary>
    /// A completed submission is already in ExamServer's database and has been
    /// journaled. Give the current job a short chance to spool everything, then
    /// stop the background worker even if the printer is stuck.
    /// </summary>
    public async Task DrainAsync()
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        _timer.Stop();
        AutoPrintSettings.Changed -= OnSettingsChanged;
        Enqueue(_batcher.TakeAll());
        // Waits for the drain or 20 s, whichever comes first. A hung print call may still be
        // running afterwards, and _stopPrinting stops it at its next check.
        await Task.WhenAny(DrainCoreAsync(), Task.Delay(DrainTimeout));
        // If a hung printer call later returns, it must not start the next page.
        _stopPrinting = true;
        _log.SaveIfDirty();
    }

    private async Task DrainCoreAsync()
    {
        while (_running != null)
        {
            await Task.Delay(100);
        }

        foreach (PrintJob job in _jobs.ToList())
        {
            if (_stopPrinting)
            {
                return;
            }

            // This skips jobs that have already left _jobs, for example when a retry inside
            // RunAsync replaced them, while running queued jobs in order.
            if (_jobs.Contains(job))
            {
                await RunAsync(job);
            }
        }
    }

    public void Detach()
    {
        _closing = true;
        _stopPrinting = true;
        _timer.Stop();
        _server.State.CandidateFinalized -= OnFinalized;
        AutoPrintSettings.Changed -= OnSettingsChanged;
        _log.SaveIfDirty();
    }

    private sealed record PrintGroup(string Subject, List<long> Ids, string Html, bool Landscape);
}
