using ClosedXML.Excel;
using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.Seating;

namespace PelbeTec.Server.Core;

/// <summary>Subjects, rooms, slots and seating as the server app's pages edit them.</summary>
public sealed partial class ExamServer
{
    /// <summary>The exam's folder (exam.db, assets/ of the tests).</summary>
    public string ExamDirectory => ExamDir;

    /// <summary>The local address the exam's pages and pictures (<c>assets/…</c>) are served from.</summary>
    public string ExamBaseUri => $"http://127.0.0.1:{Port}/";

    public SubjectRecord? Subject(int subjectId) => _catalog?.Subjects.GetValueOrDefault(subjectId);

    public IReadOnlyList<RoomRecord> Rooms() => _catalog?.Rooms.Values.OrderBy(r => r.Id).ToList() ?? [];

    public IReadOnlyList<SlotRecord> Slots() => _catalog?.Slots.Values.OrderBy(s => s.Id).ToList() ?? [];

    /// <summary>Adds a subject (not started, no score scale yet); returns its id, 0 when no exam is open.</summary>
    public async Task<int> AddSubjectAsync(string title, int timeMode, int durationSec)
    {
        if (_repo is null) return 0;
        var id = await _repo.InsertSubjectAsync(title, timeMode, durationSec, 0, 0);
        await ReloadAsync();
        return id;
    }

    public async Task UpdateSubjectConfigAsync(int subjectId, string title, int timeMode, int durationSec, string? latestJoinUtc, bool kioskMode)
    {
        if (_repo is null) return;
        await _repo.UpdateSubjectConfigAsync(subjectId, title, timeMode, durationSec, latestJoinUtc, kioskMode);
        await ReloadAsync();
    }

    public async Task UpdateSubjectLayoutAsync(int subjectId, int layout)
    {
        if (_repo is null) return;
        await _repo.UpdateSubjectLayoutAsync(subjectId, layout);
        await ReloadAsync();
    }

    public async Task SetSubjectDurationAsync(int subjectId, int durationSec)
    {
        if (_repo is null) return;
        await _repo.SetSubjectDurationAsync(subjectId, durationSec);
        await ReloadAsync();
    }

    public async Task<int> AddRoomAsync(string name, int capacity, string? password, int rows, int cols, string? layout)
    {
        if (_repo is null) return 0;
        var id = await _repo.InsertRoomAsync(name, capacity, password, rows, cols, layout);
        await ReloadAsync();
        return id;
    }

    /// <summary>A candidate of the exam, as the server holds it.</summary>
    public CandidateRecord? Candidate(long candidateId) =>
        _catalog is { } cat && cat.CandidatesById.TryGetValue(candidateId, out var c) ? c : null;

    public async Task<long> AddCandidateAsync(int subjectId, int testId, string sbd, string fullName, string code,
        string birthday, int? roomId, int? slotId, string? gender)
    {
        if (_repo is null) return 0;
        var id = await _repo.InsertCandidateFullAsync(subjectId, testId, sbd, fullName, code, birthday, roomId, slotId, gender);
        await ReloadAsync();
        return id;
    }

    public async Task UpdateCandidateAsync(long id, string sbd, string fullName, string code, string birthday,
        int? roomId, int? slotId, int testId, string? gender)
    {
        if (_repo is null) return;
        await _repo.UpdateCandidateFullAsync(id, sbd, fullName, code, birthday, roomId, slotId, testId, gender);
        await ReloadAsync();
    }

    public async Task DeleteCandidatesAsync(IReadOnlyList<long> ids)
    {
        if (_repo is null) return;
        await _repo.DeleteCandidatesAsync(ids);
        await ReloadAsync();
    }

    public async Task AssignRoomAsync(IReadOnlyList<long> ids, int? roomId)
    {
        if (_repo is null) return;
        await _repo.AssignRoomAsync(ids, roomId);
        await ReloadAsync();
    }

    public async Task SetCandidatesTestAsync(IReadOnlyList<long> ids, int testId)
    {
        if (_repo is null) return;
        await _repo.SetCandidatesTestAsync(ids, testId);
        await ReloadAsync();
    }

    /// <summary>A candidate's answer changes, oldest first, as the answer log holds them: question number and answer in words.</summary>
    public async Task<IReadOnlyList<AnswerTimelineEntry>> AnswerTimelineAsync(long candidateId)
    {
        if (_repo is null || _catalog is not { } cat || !cat.CandidatesById.TryGetValue(candidateId, out var c)) return [];
        var numbering = new LeafNumbering { numberOf = new(), n = 1 };
        foreach (var q in cat.QuestionsFor(c)) NumberLeaves(q, ref numbering);
        return (await _repo.LoadAnswerLogAsync(candidateId))
            .Select(r => new AnswerTimelineEntry(r.LoggedUtc, numbering.numberOf.GetValueOrDefault(r.QuestionId),
                cat.Questions.TryGetValue(r.QuestionId, out var q) ? DescribeAns(q, r.AnswersText) ?? "" : r.AnswersText, r.Attempt)).ToList();
    }

    /// <summary>Adds a time slot (name, date, time) to the exam.</summary>
    public async Task<int> AddSlotAsync(string name, string date, string time)
    {
        if (_repo is null) return 0;
        var id = await _repo.InsertSlotAsync(name, date, time);
        await ReloadAsync();
        return id;
    }

    /// <summary>Removes a slot with its schedules and test links.</summary>
    public async Task DeleteSlotAsync(int slotId)
    {
        if (_repo is null) return;
        await _repo.DeleteSlotAsync(slotId);
        await ReloadAsync();
    }

    /// <summary>Replaces a subject's schedule: the rooms (and slots) it sits in.</summary>
    public async Task SaveSchedulesAsync(int subjectId, IReadOnlyList<(int RoomId, int? SlotId, string Password)> items)
    {
        if (_repo is null) return;
        await _repo.SaveSchedulesAsync(subjectId, items);
        await ReloadAsync();
    }

    /// <summary>Sets a room's rows × columns; its seat mask applies only while it fits that size.</summary>
    public async Task SetRoomGridAsync(int roomId, int rows, int cols)
    {
        if (_repo is null) return;
        await _repo.SetRoomGridAsync(roomId, rows, cols);
        await ReloadAsync();
    }

    /// <summary>
    /// Each room of the subject (its schedules' rooms, then rooms its candidates sit in) as a row-major grid
    /// of seats with the candidate placed there and the code of their test. A room without a grid shows
    /// the smallest grid that holds its placed seats.
    /// </summary>
    public IReadOnlyList<SeatingRoomDto> SubjectSeating(int subjectId)
    {
        var cat = _catalog;
        if (cat is null) return [];
        var cands = cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId).ToList();
        var roomIds = SchedulesOf(subjectId).Select(s => s.RoomId)
            .Concat(cands.Where(c => c.RoomId is not null).Select(c => c.RoomId!.Value)).Distinct();
        var result = new List<SeatingRoomDto>();
        foreach (var room in roomIds.Select(id => cat.Rooms.GetValueOrDefault(id)).OfType<RoomRecord>())
        {
            var seated = new Dictionary<(int, int), CandidateRecord>();
            foreach (var c in cands.Where(c => c.RoomId == room.Id))
                if (TryParseSeat(c.SeatNo, out var r, out var col)) seated[(r, col)] = c;
            int rows = room.Rows, cols = room.Cols;
            if (rows <= 0 || cols <= 0)
            {
                rows = seated.Count == 0 ? 0 : seated.Keys.Max(k => k.Item1) + 1;
                cols = seated.Count == 0 ? 0 : seated.Keys.Max(k => k.Item2) + 1;
            }
            var cells = new List<SeatCellDto>(rows * cols);
            for (int r = 0; r < rows; r++)
                for (int col = 0; col < cols; col++)
                {
                    var c = seated.GetValueOrDefault((r, col));
                    cells.Add(new SeatCellDto(c?.Sbd, c is null ? null : cat.TestCodes.GetValueOrDefault(c.TestId),
                        RoomLayout.IsOn(room.Layout, room.Rows, room.Cols, r, col)));
                }
            result.Add(new SeatingRoomDto(room.Id, room.Name, rows, cols, cells));
        }
        return result;
    }

    /// <summary>Writes the subject's seating to an Excel workbook, one sheet per room (its name on top) laid out as its grid,
    /// with the room's candidates that hold no seat of it listed below; candidates of no room get a sheet of their own.</summary>
    public void ExportSeating(int subjectId, string path)
    {
        using var wb = new XLWorkbook();
        var rooms = SubjectSeating(subjectId);
        var seated = rooms.SelectMany(r => r.Cells).Select(s => s.Sbd).OfType<string>().ToHashSet();
        var unseated = _catalog?.CandidatesById.Values.Where(c => c.SubjectId == subjectId && !seated.Contains(c.Sbd))
            .OrderBy(c => c.Sbd, StringComparer.OrdinalIgnoreCase).ToList() ?? [];
        void ListUnseated(IXLWorksheet ws, int row, Func<CandidateRecord, bool> pick)
        {
            foreach (var c in unseated.Where(pick))
            {
                ws.Cell(row, 1).Value = c.Sbd;
                ws.Cell(row++, 2).Value = _catalog!.TestCodes.GetValueOrDefault(c.TestId);
            }
        }
        foreach (var room in rooms)
        {
            var ws = wb.AddWorksheet();
            ws.Cell(1, 1).Value = room.RoomName;
            ws.Cell(1, 1).Style.Font.Bold = true;
            for (int i = 0; i < room.Cells.Count; i++)
            {
                var seat = room.Cells[i];
                var cell = ws.Cell(3 + i / room.Cols, 1 + i % room.Cols);
                cell.Value = seat.Sbd is null ? "" : $"{seat.Sbd}\n{seat.Code}";
                cell.Style.Alignment.WrapText = true;
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                if (!seat.HasMachine) cell.Style.Fill.BackgroundColor = XLColor.LightGray;
            }
            ListUnseated(ws, 4 + room.Rows, c => c.RoomId == room.RoomId);
            ws.Columns().Width = 12;
        }
        var roomIds = rooms.Select(r => r.RoomId).ToHashSet();
        Func<CandidateRecord, bool> noRoom = c => c.RoomId is not int id || !roomIds.Contains(id);
        if (unseated.Any(noRoom))
        {
            var ws = wb.AddWorksheet();
            ws.Cell(1, 1).Value = PelbeTec.Shared.Loc.T("srv.no_room_assigned");
            ws.Cell(1, 1).Style.Font.Bold = true;
            ListUnseated(ws, 3, noRoom);
        }
        if (wb.Worksheets.Count == 0) wb.AddWorksheet("Seating");
        wb.SaveAs(path);
    }
}

/// <summary>One room of a subject's seating: its grid and the seats row by row.</summary>
public sealed record SeatingRoomDto(int RoomId, string RoomName, int Rows, int Cols, IReadOnlyList<SeatCellDto> Cells);

/// <summary>A seat: the candidate placed there (null when empty), their test's code, and whether it has a machine.</summary>
public sealed record SeatCellDto(string? Sbd, string? Code, bool HasMachine);
