using Microsoft.AspNetCore.SignalR.Client;
using PelbeTec.Shared;
using PelbeTec.Shared.Exam;
using PelbeTec.Shared.Time;

namespace PelbeTec.Client.Core;

public sealed class HubConnectionManager : IAsyncDisposable
{
    private HubConnection? _connection;

    /// <summary>
    /// Stable id for this device. <c>Context.ConnectionId</c> changes on every SignalR reconnect,
    /// so it cannot be used to take ownership of a session.
    /// </summary>
    public string ClientId { get; set; } = ClientIdentity.Get();

    /// <summary>Bounds every server round-trip, so a wedged/half-open link cannot hang the UI.</summary>
    public TimeSpan InvokeTimeout { get; set; } = TimeSpan.FromSeconds(15);

    public event Action<string>? Status;
    public event Func<Task>? Reconnected;
    public event Action<SubjectTimeInfo>? TimeAdjusted;
    public event Action<string>? ForceCollect;
    public event Action<string>? SessionTakenOver;
    public event Action<string>? Message;
    public event Action<string>? Suspended;
    public event Action<int, string>? SubjectStateChanged;
    public event Action<string>? ExitApproved;
    public event Action<PelbeTec.Shared.Exam.QuestionDto>? QuestionUpdated;
    /// <summary>Server refreshed this student's subject list — refetch so a new subject appears.</summary>
    public event Action<int>? MySubjectsChanged;
    public event Action<int, string>? AssetManifestChanged;

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    /// <summary>host = server IP, e.g. "192.168.1.10"</summary>
    public async Task ConnectAsync(string host, int port, CancellationToken ct = default)
    {
        // Any previous connection is disposed first, so only one hub connection and one set of
        // handlers exists.
        await DisposeConnectionAsync();

        var url = NetworkDefaults.HubUrl(host, port);
        var conn = new HubConnectionBuilder()
            .WithUrl(url)
            .WithAutomaticReconnect(new InfiniteRetryPolicy())
            .Build();

        conn.Reconnecting += err =>
        {
            Status?.Invoke(Loc.T("cli.disconnected_trying_to_reconnect"));
            return Task.CompletedTask;
        };

        conn.Reconnected += async _ =>
        {
            Status?.Invoke(Loc.T("cli.reconnected"));
            if (Reconnected is not null)
            {
                // await every handler in order (not fire-and-forget), so a resync completes
                // before the next handler runs.
                foreach (var d in Reconnected.GetInvocationList())
                    await ((Func<Task>)d)();
            }
        };

        conn.Closed += err =>
        {
            Status?.Invoke(Loc.T("cli.connection_closed"));
            return Task.CompletedTask;
        };

        conn.On<string>("ServerLog", msg => Status?.Invoke("[server] " + msg));
        conn.On<SubjectTimeInfo>("TimeAdjusted", t => TimeAdjusted?.Invoke(t));
        conn.On<string>("ForceCollect", r => ForceCollect?.Invoke(r));
        conn.On<string>("SessionTakenOver", m => SessionTakenOver?.Invoke(m));
        conn.On<string>("Message", m => Message?.Invoke(m));
        conn.On<string>("Suspended", m => Suspended?.Invoke(m));
        conn.On<int, string>("SubjectStateChanged", (sid, st) => SubjectStateChanged?.Invoke(sid, st));
        conn.On<string>("ExitApproved", m => ExitApproved?.Invoke(m));
        conn.On<PelbeTec.Shared.Exam.QuestionDto>("QuestionUpdated", dto => QuestionUpdated?.Invoke(dto));
        conn.On<int>("MySubjectsChanged", sid => MySubjectsChanged?.Invoke(sid));
        conn.On<int, string>("AssetManifestChanged", (sid, ver) => AssetManifestChanged?.Invoke(sid, ver));

        Status?.Invoke(Loc.F("cli.connecting_to", url));
        // The connection is stored only after StartAsync succeeds; if it fails or is cancelled,
        // IsConnected stays false and calls return null.
        await conn.StartAsync(ct);
        _connection = conn;
        Status?.Invoke(Loc.T("cli.connected_to_the_server"));
    }

    /// <summary>Bounded InvokeAsync: a stuck/half-open hub call must not hang the UI forever.</summary>
    private async Task<T?> CallAsync<T>(string method, CancellationToken ct, params object?[] args)
    {
        // Linked to the caller's token so either the caller or InvokeTimeout cancels the call; a
        // timeout surfaces as OperationCanceledException.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(InvokeTimeout);
        // Assumes a connection exists; the public callers check state first, but a disconnect in
        // between can still throw.
        return await _connection!.InvokeCoreAsync<T>(method, args, cts.Token);
    }

    private async Task CallAsync(string method, CancellationToken ct, params object?[] args)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(InvokeTimeout);
        await _connection!.InvokeCoreAsync(method, args, cts.Token);
    }

    /// <summary>The active UI language for this server session, or null.</summary>
    public async Task<string?> GetServerLanguageAsync(CancellationToken ct = default)
    {
        if (!IsConnected) return null;
        // Any failure, including a timeout, is treated as "no server language".
        try { return await CallAsync<string>("GetUiLanguage", ct); }
        catch { return null; }
    }

    public async Task<PingResult?> PingAsync(string clientName, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
        {
            Status?.Invoke(Loc.T("cli.not_connected_cannot_ping"));
            return null;
        }
        var result = await CallAsync<PingResult>("Ping", ct, clientName);
        // ServerUtcTicks is UTC ticks, converted to local time only for the status message.
        var t = new DateTime(result!.ServerUtcTicks, DateTimeKind.Utc).ToLocalTime();
        Status?.Invoke(Loc.F("cli.server_replied_server_time", result.Reply, t));
        return result;
    }

    public async Task<AnswerAck?> SubmitAnswerAsync(AnswerDto dto, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return null;
        return await CallAsync<AnswerAck>("SubmitAnswer", ct, dto);
    }

    public async Task<JoinExamResult?> JoinExamAsync(string sbd, string machineName, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        // ClientId, not the connection id, is sent so the server can recognise the same machine
        // across reconnects.
        return await CallAsync<JoinExamResult>("JoinExam", ct, sbd, machineName, ClientId);
    }

    public async Task<StudentLookupResult?> LookupStudentAsync(string code, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<StudentLookupResult>("LookupStudent", ct, code);
    }

    public async Task<LoginResult?> LoginAsync(string code, string password, string machineName, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<LoginResult>("Login", ct, code, password, machineName);
    }

    /// <summary>The prefetch ticket, or null when disconnected.</summary>
    public async Task<string?> GetPrefetchTicketAsync(CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<string>("GetPrefetchTicket", ct);
    }

    /// <summary>Best-effort prefetch progress report. Never throws — a failed report must not
    /// abort the download itself.</summary>
    public async Task ReportPrefetchAsync(int subjectId, int percent, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return;
        try { await CallAsync("ReportPrefetch", ct, subjectId, percent); } catch { }
    }

    /// <summary>Subjects assigned to the logged-in student.</summary>
    public async Task<MySubjectsResult?> GetMySubjectsAsync(CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<MySubjectsResult>("GetMySubjects", ct);
    }

    /// <summary>Open/resume a specific subject for this student.
    /// <paramref name="isRebind"/> is true only for the automatic startup reconnect.</summary>
    public async Task<JoinExamResult?> JoinSubjectAsync(int subjectId, string machineName, bool isRebind = false, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        // ClientId lets the server tie the subject session to this device after a reconnect.
        return await CallAsync<JoinExamResult>("JoinSubject", ct, subjectId, machineName, ClientId, isRebind);
    }

    /// <summary>The joined paper is on screen: the server then sends the proctor's commands that waited for it.</summary>
    public async Task PaperReadyAsync(CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return;
        await CallAsync("PaperReady", ct);
    }

    public async Task CancelSwitchAsync(int subjectId, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return;
        await CallAsync("CancelSwitch", ct, subjectId);
    }

    /// <summary>Review of the candidate's own already-submitted subject.</summary>
    public async Task<ResultDetailResult?> GetMyResultAsync(int subjectId, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<ResultDetailResult>("GetMyResult", ct, subjectId);
    }

    /// <summary>Send every pending answer at once.</summary>
    public async Task<BatchAck?> SubmitAnswerBatchAsync(IReadOnlyList<AnswerDto> answers, CancellationToken ct = default)
    {
        // Null means not connected and nothing was sent; ExamClientSession relies on that to keep
        // answers local.
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<BatchAck>("SubmitAnswerBatch", ct, answers);
    }

    /// <summary>Submits the exam and returns the server's result; null when not connected.</summary>
    public async Task<SubmitExamResult?> SubmitExamAsync(CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return null;
        return await CallAsync<SubmitExamResult>("SubmitExam", ct);
    }

    /// <summary>Ask the supervisor for permission to leave early. No-op if not connected.</summary>
    public async Task RequestExitAsync(CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return;
        await CallAsync("RequestExit", ct);
    }

    /// <summary>Withdraw a pending early-exit request. No-op if not connected.</summary>
    public async Task CancelExitAsync(CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected) return;
        await CallAsync("CancelExit", ct);
    }

    /// <summary>Sends the client's UTC tick so the server can compute the offset.</summary>
    public async Task<TimeSyncResult?> SyncTimeAsync(long clientSendTicks, CancellationToken ct = default)
    {
        if (_connection is null || _connection.State != HubConnectionState.Connected)
            return null;
        return await CallAsync<TimeSyncResult>("SyncTime", ct, clientSendTicks);
    }

    private async Task DisposeConnectionAsync()
    {
        if (_connection is not null)
        {
            await _connection.DisposeAsync();
            // Reset after disposal so IsConnected reports false and calls return null or no-op.
            _connection = null;
        }
    }

    public async ValueTask DisposeAsync() => await DisposeConnectionAsync();
}
