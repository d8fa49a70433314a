/*
 * Drives the server app's view models the way its views call them, against accounts, libraries and
 * exams stored under the app data root. One AppContext, App, holds the shared library and exam
 * list. Until polls a condition for about four seconds, because many of these view models load in
 * the background after they are built. Tests that start a listener first choose a free port and
 * publish it in an environment variable the app reads. OpenNewExamAsync and OpenSubjectAsync give
 * later scenarios an open exam, or one with a subject holding a two-question QTI test.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using ClosedXML.Excel;
using PelbeTec.Client.Core;
using PelbeTec.Server.App;
using PelbeTec.Server.App.Printing;
using PelbeTec.Server.App.Reports;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Accounts;
using PelbeTec.Server.Core.Scoring;
using PelbeTec.Telemetry;
using Xunit;
using AppContext = PelbeTec.Server.App.AppContext;

namespace PelbeTec.Tests.ServerApp;

/// <summary>The server app's jobs, through its view models as its views call them, over data in a temporary home.</summary>
[Collection("Discovery port")]
public class ServerAppTests
{
    /// <summary>
    /// Shared by every test, so rooms, exams and tests get random name suffixes to be found again
    /// among earlier runs' data.
    /// </summary>
    private static readonly AppContext App = new();

    /// <summary>
    /// Opening an exam starts its server, which reads the port from PELBETEC_PORT, so this runs
    /// before each open.
    /// </summary>
    private static void FreePort() => Environment.SetEnvironmentVariable("PELBETEC_PORT", TestPorts.Free().ToString());

    private static async Task Until(Func<bool> done)
    {
        // Up to 200 checks 20 ms apart, about four seconds; the final assert fails the test if the
        // condition never held.
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    private static async Task<AccountRepository> FreshAccountsAsync()
    {
        // A separate database per test, so first-start setup always sees no accounts.
        var accounts = new AccountRepository(Path.Combine(Directory.CreateTempSubdirectory("pt-acc").FullName, "app.db"));
        await accounts.InitializeAsync();
        return accounts;
    }

    [Fact]
    public async Task S1_first_start_creates_the_admin_with_a_recovery_code_then_signs_in_and_refuses_a_wrong_password()
    {
        var accounts = await FreshAccountsAsync();
        UserRecord? signedIn = null;
        // The callback receives the user once sign-in completes, and it stays null until then.
        var setup = new LoginViewModel(accounts, u => signedIn = u);
        await Until(() => setup.ShowSetup);
        setup.Username = "admin"; setup.Email = "admin@school.test"; setup.SetupPassword = setup.SetupConfirm = "Secret123";
        await setup.CreateAdminCommand.ExecuteAsync(null);
        Assert.True(setup.ShowRecovery);
        Assert.False(string.IsNullOrEmpty(setup.RecoveryCode));
        // Sign-in happens only after the recovery code has been shown and acknowledged.
        setup.ContinueAfterRecoveryCommand.Execute(null);
        Assert.Equal("admin", signedIn?.Username);

        signedIn = null;
        var login = new LoginViewModel(accounts, u => signedIn = u);
        // A second view model on the same accounts finds the admin and shows the login form
        // instead of setup.
        await Until(() => login.ShowLogin);
        login.Username = "admin"; login.LoginPassword = "wrong";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Null(signedIn);
        // A refused password leaves a message for the user.
        Assert.NotEqual("", login.Message);
        login.LoginPassword = "Secret123";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal(UserRole.Admin, signedIn?.Role);
    }

    [Fact]
    public async Task S2_a_reset_code_mailed_through_the_relay_sets_a_new_password()
    {
        var accounts = await FreshAccountsAsync();
        await accounts.CreateAsync("admin", "Secret123", UserRole.Admin, "admin@school.test");
        // The mail service: an HTTP endpoint on this machine that keeps what it is sent.
        var p = TestPorts.Free();
        using var relay = new HttpListener();
        relay.Prefixes.Add($"http://127.0.0.1:{p}/");
        relay.Start();
        Environment.SetEnvironmentVariable("PELBETEC_MAIL_URL", $"http://127.0.0.1:{p}/");
        // Takes exactly one request, reads its "to" and "code" fields and answers 200, so the send
        // is seen as delivered.
        var received = Task.Run(async () =>
        {
            var ctx = await relay.GetContextAsync();
            var body = await JsonDocument.ParseAsync(ctx.Request.InputStream);
            ctx.Response.StatusCode = 200; ctx.Response.Close();
            return (To: body.RootElement.GetProperty("to").GetString(), Code: body.RootElement.GetProperty("code").GetString());
        });

        var vm = new LoginViewModel(accounts, _ => { });
        await Until(() => vm.ShowLogin);
        vm.Username = "admin";
        vm.GotoResetCommand.Execute(null);
        // Waits until the account's email has been looked up, which allows sending a reset code.
        await Until(() => vm.HasResetEmail);
        await vm.SendResetCodeCommand.ExecuteAsync(null);
        var mail = await received;
        Assert.Equal("admin@school.test", mail.To);
        // The code from the mail goes in as recovery input with a confirmed new password.
        vm.RecoveryInput = mail.Code!; vm.ResetPassword = vm.ResetConfirm = "NewSecret1";
        await vm.ResetCommand.ExecuteAsync(null);
        Assert.True(vm.MessageOk);
        Assert.NotNull(await accounts.VerifyLoginAsync("admin", "NewSecret1"));
    }

    [AvaloniaFact]
    public async Task S3_the_dashboard_shows_the_counts_the_free_plan_and_the_address_on_the_set_port_with_its_QR_code()
    {
        await App.Library.AddRoomAsync("Dash " + Guid.NewGuid().ToString("N")[..6], 20, 0, 0, null);
        var rooms = (await App.Library.RoomsAsync()).Count;
        FreePort();
        var dash = new AppDashboardViewModel(App);
        // The room count is read in the background, so the test waits until it includes the room
        // just added.
        await Until(() => dash.RoomCount == rooms);
        Assert.Equal(App.ListExams().Count, dash.ExamCount);
        Assert.True(dash.IsFree);
        Assert.NotNull(dash.QrImage);
        // The address shown ends with ": " and the port set just before.
        Assert.EndsWith(": " + Environment.GetEnvironmentVariable("PELBETEC_PORT"), dash.ServerAddress);
    }

    [Fact]
    public async Task S3_the_account_dialog_changes_nothing_on_a_wrong_current_password_and_refuses_a_short_or_unconfirmed_one()
    {
        var accounts = await FreshAccountsAsync();
        var (admin, _) = await accounts.CreateAsync("admin", "Secret123", UserRole.Admin, "admin@school.test");
        // Without admin rights the dialog edits only its own account.
        var vm = new AccountDialogViewModel(accounts, admin, isAdmin: false);
        await Until(() => vm.Email == "admin@school.test");
        // Four saves in turn that must all fail: a wrong current password with an email change,
        // then with a new password, then a right current password with a too-short new one, then a
        // mismatched confirmation.
        vm.Email = "new@school.test"; vm.CurrentPassword = "wrong";
        await vm.SaveOwnCommand.ExecuteAsync(null);
        vm.NewPassword = vm.NewConfirm = "NewSecret1";
        await vm.SaveOwnCommand.ExecuteAsync(null);
        vm.CurrentPassword = "Secret123"; vm.NewPassword = vm.NewConfirm = "abc";
        await vm.SaveOwnCommand.ExecuteAsync(null);
        vm.NewPassword = "NewSecret1"; vm.NewConfirm = "NewSecret2";
        await vm.SaveOwnCommand.ExecuteAsync(null);
        Assert.False(vm.MessageOk);
        Assert.Equal("admin@school.test", await accounts.GetEmailAsync("admin"));
        Assert.NotNull(await accounts.VerifyLoginAsync("admin", "Secret123"));

        // With matching confirmation one save stores both the new email and the new password.
        vm.NewConfirm = "NewSecret1";
        await vm.SaveOwnCommand.ExecuteAsync(null);
        Assert.True(vm.MessageOk);
        Assert.Equal("new@school.test", await accounts.GetEmailAsync("admin"));
        Assert.NotNull(await accounts.VerifyLoginAsync("admin", "NewSecret1"));
    }

    [Fact]
    public async Task S3_a_teacher_created_in_the_account_dialog_signs_in_and_not_once_deactivated()
    {
        var accounts = await FreshAccountsAsync();
        var (admin, _) = await accounts.CreateAsync("admin", "Secret123", UserRole.Admin, "admin@school.test");
        var vm = new AccountDialogViewModel(accounts, admin, isAdmin: true);
        // Users is loaded in the background and at first holds only the admin.
        await Until(() => vm.Users.Count == 1);
        vm.TeacherUsername = "teacher"; vm.TeacherEmail = "teacher@school.test"; vm.TeacherPassword = vm.TeacherConfirm = "Teach1";
        await vm.CreateTeacherCommand.ExecuteAsync(null);
        // A created teacher also gets a recovery code.
        Assert.NotEqual("", vm.RecoveryCode);
        Assert.Equal(UserRole.Teacher, (await accounts.VerifyLoginAsync("teacher", "Teach1"))?.Role);

        vm.Selected = vm.Users.Single(u => u.Username == "teacher");
        vm.UserPassword = vm.UserConfirm = "Teach2";
        await vm.SetUserPasswordCommand.ExecuteAsync(null);
        // After a password set, deactivation stops even the new password from signing in, and
        // reactivation restores it.
        await vm.DeactivateCommand.ExecuteAsync(null);
        Assert.Null(await accounts.VerifyLoginAsync("teacher", "Teach2"));
        await vm.ReactivateCommand.ExecuteAsync(null);
        Assert.NotNull(await accounts.VerifyLoginAsync("teacher", "Teach2"));
    }

    [Fact]
    public async Task S4_an_exam_is_created_opened_renamed_archived_and_deleted()
    {
        ExamEntry? opened = null;
        // Creating an exam calls back with its entry, as opening from the list would.
        var list = new ExamsListViewModel(App, e => opened = e);
        await list.CreateCommand.ExecuteAsync(null);
        Assert.NotNull(opened);
        FreePort();
        // The exam state is disposed before renaming, so the exam is closed for the later archive
        // and delete.
        await using (var state = await App.OpenExamAsync(opened!))
            Assert.Equal(opened!.Name, state.ExamName);

        var row = list.Exams.Single(r => r.Entry.Id == opened!.Id);
        list.BeginRenameCommand.Execute(row);
        row.EditName = "Midterm";
        list.SaveRenameCommand.Execute(row);
        Assert.Contains(App.ListExams(), e => e.Id == opened!.Id && e.Name == "Midterm");

        // The archive is exported before the delete so the import can bring the exam back under
        // its new name.
        var archive = Path.Combine(Directory.CreateTempSubdirectory("pt-arc").FullName, "midterm.stbak");
        Assert.True(await list.ExportArchiveAsync(row, archive));
        await list.DeleteCommand.ExecuteAsync(row);
        Assert.DoesNotContain(App.ListExams(), e => e.Id == opened!.Id);
        await list.ImportArchiveAsync(archive);
        Assert.Contains(list.Exams, r => r.Name == "Midterm");
    }

    [Fact]
    public async Task An_exam_package_is_refused_with_a_wrong_password_and_imported_with_the_right_one()
    {
        var source = await App.CreateEmptyAsync("Final");
        var list = new ExamsListViewModel(App, _ => { });
        var package = Path.Combine(Directory.CreateTempSubdirectory("pt-pkg").FullName, "final.zip");
        // The package is protected with password "pw".
        await PelbeTec.Server.Core.Packaging.ExamPackage.ExportAsync(source.DbPath, package, "pw");
        var before = list.Exams.Count;
        // Counts the exam session folders so the failed import can be shown to leave no folder
        // behind.
        var folders = Directory.GetDirectories(Path.Combine(AppDataPaths.Root, "ExamSessions")).Length;
        await list.ImportPackageAsync(package, "wrong");
        Assert.Equal(before, list.Exams.Count);
        Assert.Equal(PelbeTec.Shared.Loc.T("core.wrong_password"), list.StatusMessage);
        Assert.Equal(folders, Directory.GetDirectories(Path.Combine(AppDataPaths.Root, "ExamSessions")).Length);
        await list.ImportPackageAsync(package, "pw");
        Assert.Equal(before + 1, list.Exams.Count);
        // The imported exam gets its own id, and the status message is its name.
        Assert.Contains(list.Exams, r => r.Entry.Id != source.Id && r.Name == list.StatusMessage);
    }

    [Fact]
    public async Task S5_a_room_is_added_and_its_machine_layout_saved()
    {
        var name = "Lab " + Guid.NewGuid().ToString("N")[..6];
        // A 2 × 3 room.
        var rooms = new RoomsLibraryViewModel(App) { NewName = name, NewRows = 2, NewCols = 3 };
        await rooms.AddCommand.ExecuteAsync(null);
        var row = (await App.Library.RoomsAsync()).Single(r => r.Name == name);
        var layout = new MachineLayoutDialogViewModel(row.Name, row.Rows, row.Cols, row.Layout);
        // Turns off the second cell, then adds a row, giving 3 × 3.
        layout.Cells[1].On = false;
        layout.AddRowCommand.Execute(null);
        layout.Commit();
        await rooms.ApplyLayoutAsync(rooms.Rooms.First(r => r.Id == row.Id), layout.ResultRows, layout.ResultCols, layout.ResultLayout!);
        var saved = (await App.Library.RoomsAsync()).Single(r => r.Id == row.Id);
        // Nine cells with the second one off, as the layout string shows, leave a capacity of 8.
        Assert.Equal((3, 3, "101111111", 8), (saved.Rows, saved.Cols, saved.Layout, saved.Capacity));
    }

    [Fact]
    public async Task S6_students_are_imported_from_Excel_with_their_columns()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("pt-xl").FullName, "students.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("List");
            // "Mã học sinh" (student code) holds "sinh", as the birthday header "Ngày sinh" after it does.
            string[][] rows = [["Mã học sinh", "Họ tên", "Lớp", "Gender", "Ngày sinh"], ["X901", "Carol Le", "10A", "F", "01/03/2009"], ["X902", "Dan Pham", "10B", "Male", "02/05/2009"], ["", "no code", "10B", "", ""]];
            for (int r = 0; r < rows.Length; r++) for (int c = 0; c < 5; c++) ws.Cell(r + 1, c + 1).Value = rows[r][c];
            wb.SaveAs(path);
        }
        var lib = new StudentsLibraryViewModel(App);
        var dialog = lib.BuildImportDialog(path);
        // The code and name columns are found by their headers; a row without a code is left out.
        dialog.GroupCol = dialog.OptionalColumns.Single(c => c.Index == 2);
        // Column 2 holds the 10A and 10B values and is mapped as the group; the third data row has
        // no code and is dropped.
        Assert.Equal(["X901", "X902"], dialog.Preview.Select(p => p.Code));
        Assert.True(await dialog.SaveAsync());
        var stored = await App.Library.StudentsAsync("X90");
        // "Male" in the sheet is stored as the app's own gender word.
        Assert.Contains(stored, s => s.Code == "X902" && s.FullName == "Dan Pham" && s.Group == "10B" && s.Gender == "Nam" && s.Birthday == "02/05/2009");
        // The sheet's gender words are stored as genders are, so the list and the Edit dialog show them.
        Assert.Contains(stored, s => s.Code == "X901" && s.Gender == "Nữ");
    }

    [Fact]
    public async Task S7_a_QTI_test_is_imported_into_the_library_with_its_preview()
    {
        var tests = new TestsLibraryViewModel(App);
        var import = tests.BuildImport(ImportSource.Qti);
        // The QTI zip comes from the shared test helper with four questions.
        await import.LoadFileAsync(ServerMembers.ServerMembersTests.QtiZip(4));
        Assert.Contains("Question 4", import.PreviewHtml);
        import.TestName = "Quiz " + Guid.NewGuid().ToString("N")[..6];
        import.SubjectLabel = "Maths";
        // The name has a random suffix so the list search below finds only this test.
        await import.SaveCommand.ExecuteAsync(null);
        Assert.True(import.Saved);
        Assert.Contains(await App.LibraryTests.ListAsync(import.TestName), t => t.QuestionCount == 4 && t.SubjectLabel == "Maths");
        // The next import, its label left as it is, does not take the label typed in the last one.
        var next = tests.BuildImport(ImportSource.Qti);
        await next.LoadFileAsync(ServerMembers.ServerMembersTests.QtiZip(2));
        next.TestName = import.TestName + " b";
        await next.SaveCommand.ExecuteAsync(null);
        Assert.Contains(await App.LibraryTests.ListAsync(next.TestName), t => string.IsNullOrEmpty(t.SubjectLabel));
    }

    [Fact]
    public void S8_organisation_settings_are_kept_for_the_printouts()
    {
        // The three settings the printouts use, saved and read back through ReportStore under its
        // own field names.
        var org = new OrgConfigViewModel { GoverningBody = "District", UnitName = "North High", FooterNote = "Room B" };
        org.Save();
        Assert.True(org.Saved);
        var stored = ReportStore.LoadOrg();
        Assert.Equal(("District", "North High", "Room B"), (stored.ParentUnit, stored.Name, stored.Footer));
    }

    private static async Task<(ExamShellViewModel Shell, AppState State)> OpenNewExamAsync()
    {
        FreePort();
        // Opening a new exam starts its server, so a free port is chosen first.
        var state = await App.OpenExamAsync(await App.CreateEmptyAsync("Exam " + Guid.NewGuid().ToString("N")[..6]));
        // The shell's close callback does nothing here.
        return (new ExamShellViewModel(state, () => Task.CompletedTask), state);
    }

    /// <summary>An open exam with a subject of a two-question QTI test, and the subject's candidates page.</summary>
    private static async Task<(ExamShellViewModel Shell, AppState State, int SubjectId, SubjectOperateViewModel Operate)> OpenSubjectAsync(string title)
    {
        var (shell, state) = await OpenNewExamAsync();
        var id = await state.AddSubjectWithDefaultsAsync(title);
        // Imports a two-question QTI zip into the new subject through its test page.
        var import = new SubjectTestViewModel(state, id).BuildImport(ImportSource.Qti);
        await import.LoadFileAsync(ServerMembers.ServerMembersTests.QtiZip(2));
        await import.SaveCommand.ExecuteAsync(null);
        return (shell, state, id, new SubjectOperateViewModel(state, id));
    }

    [AvaloniaFact]
    public async Task S9_a_subject_is_added_to_the_open_exam_configured_and_scheduled()
    {
        var (shell, state) = await OpenNewExamAsync();
        await using var _ = shell;
        // A new exam's shell opens on the subjects page.
        var subjects = Assert.IsType<ExamSubjectsViewModel>(shell.CurrentPage);
        subjects.NewTitle = "Math";
        await subjects.AddSubjectCommand.ExecuteAsync(null);
        // Adding a subject moves the shell to that subject's detail, on its info section.
        var detail = Assert.IsType<SubjectDetailViewModel>(shell.CurrentPage);
        var info = Assert.IsType<SubjectInfoViewModel>(detail.CurrentSection);
        info.DurationMinutes = 45; info.MaxScore = 20; info.DisplayLayout = 1;
        await info.SaveCommand.ExecuteAsync(null);
        var s = state.Server.Subject(state.Server.SubjectList().Single().Id)!;
        // Minutes are stored as seconds: 45 becomes 2,700.
        Assert.Equal((45 * 60, 20d, 1), (s.Time.DurationSec, s.MaxScore, s.DisplayLayout));

        // Its schedule: a room of the exam in a new slot.
        var room = await state.Server.AddRoomAsync("Lab", 30, null, 5, 6, null);
        detail.SelectSectionCommand.Execute("schedule");
        var schedule = Assert.IsType<SubjectScheduleViewModel>(detail.CurrentSection);
        schedule.NewSlotName = "Morning"; schedule.NewSlotTime = "08:00";
        await schedule.AddSlotCommand.ExecuteAsync(null);
        // One room and one slot give a single grid cell; checking it schedules the room in that
        // slot.
        schedule.Cells.Single().IsChecked = true;
        await schedule.SaveCommand.ExecuteAsync(null);
        var sch = Assert.Single(state.Server.SchedulesOf(s.Id));
        Assert.Equal((room, state.Server.Slots().Single().Id), (sch.RoomId, sch.SlotId));
    }

    [AvaloniaFact]
    public async Task S9_saving_the_subject_configuration_keeps_its_entry_deadline()
    {
        var (shell, state) = await OpenNewExamAsync();
        await using var _ = shell;
        var id = await state.AddSubjectWithDefaultsAsync("History");
        var deadline = new DateTime(2030, 5, 1, 8, 30, 0, DateTimeKind.Utc);
        // Sets an entry deadline directly on the server, then saves through the view model, which
        // changes only the duration.
        await state.Server.UpdateSubjectConfigAsync(id, "History", 0, 3600, deadline.ToString("o"), false);
        var info = new SubjectInfoViewModel(state, id, () => { }) { DurationMinutes = 50 };
        await info.SaveCommand.ExecuteAsync(null);
        var s = state.Server.Subject(id)!;
        Assert.Equal((50 * 60, deadline), (s.Time.DurationSec, s.LatestJoinUtc));
    }

    [AvaloniaFact]
    public async Task S10_a_subject_test_is_imported_and_versions_generated_renamed_and_deleted()
    {
        var (shell, state) = await OpenNewExamAsync();
        await using var _ = shell;
        var id = await state.AddSubjectWithDefaultsAsync("Physics");
        var tests = new SubjectTestViewModel(state, id);
        var import = tests.BuildImport(ImportSource.Qti);
        await import.LoadFileAsync(ServerMembers.ServerMembersTests.QtiZip(3));
        await import.SaveCommand.ExecuteAsync(null);
        // The test list is reloaded as it would be after the import dialog closes.
        tests.RefreshAfterDialog();
        var paper = Assert.Single(tests.Tests);

        var versions = tests.BuildVariants(paper.TestId);
        // The version count is entered as text, as the view's box gives it.
        versions.NumVariantsText = "2";
        await versions.GenerateCommand.ExecuteAsync(null);
        Assert.Equal(2, versions.Variants.Count);
        var first = versions.Variants[0];
        versions.BeginEditCommand.Execute(first);
        first.EditName = "Version A";
        await versions.CommitEditCommand.ExecuteAsync(first);
        await versions.DeleteVariantCommand.ExecuteAsync(versions.Variants[1]);
        // The root test is left out; only the renamed version remains.
        Assert.Equal(["Version A"], state.Server.TestVariants(paper.TestId).Where(v => !v.IsRoot).Select(v => v.Name));
        Assert.True(versions.Changed);
    }

    [AvaloniaFact]
    public async Task S10_the_edit_test_dialog_renames_the_test_on_save()
    {
        var (shell, state, id, _) = await OpenSubjectAsync("Biology");
        await using var __ = shell;
        var tests = new SubjectTestViewModel(state, id);
        var edit = tests.BuildEdit(Assert.Single(tests.Tests));
        edit.TestName = "Biology final";
        await edit.SaveCommand.ExecuteAsync(null);
        Assert.True(edit.Saved);
        Assert.Equal("Biology final", Assert.Single(state.Server.SubjectTests(id)).Name);
    }

    [AvaloniaFact]
    public async Task S11_a_candidate_added_with_a_blank_code_takes_the_candidate_number()
    {
        var (shell, _, _, operate) = await OpenSubjectAsync("Geography");
        await using var __ = shell;
        // A null argument opens the dialog for a new candidate.
        var add = operate.BuildCandidateDialog(null);
        // The code is left blank, so the candidate number 07 is expected to fill it.
        add.CandidateNo = "07"; add.FullName = "Chi Tran";
        Assert.True((await add.SaveAsync()).Ok);
        operate.ReloadNow();
        Assert.Equal(("07", "07"), (Assert.Single(operate.Candidates).Data.Sbd, operate.Candidates[0].Data.Code));
        operate.Dispose();
    }

    [AvaloniaFact]
    public async Task S11_S12_a_candidate_is_added_the_subject_started_and_the_proctor_acts_on_the_candidate()
    {
        var (shell, state, id, operate) = await OpenSubjectAsync("Chemistry");
        await using var _ = shell;
        var add = operate.BuildCandidateDialog(null);
        add.CandidateCode = "C001"; add.FullName = "Ann Ho"; add.CandidateNo = "01";
        Assert.True((await add.SaveAsync()).Ok);
        operate.ReloadNow();
        var row = Assert.Single(operate.Candidates);
        Assert.Equal(("01", "Ann Ho"), (row.Data.Sbd, row.Data.FullName));
        // The compiled candidate list includes the name just added.
        Assert.Contains("Ann Ho", operate.BuildCandidateListView().CompileSaved());

        // From Excel, with a room column mapped onto the exam's rooms.
        var lab = await state.Server.AddRoomAsync("Lab B", 30, null, 5, 6, null);
        // A second room makes the name matching choose; the cell "lab b" is expected to map to
        // "Lab B" whatever the case.
        await state.Server.AddRoomAsync("Lab C", 30, null, 5, 6, null);
        var xlsx = Path.Combine(Directory.CreateTempSubdirectory("pt-xl").FullName, "c.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("S");
            ws.Cell(1, 1).Value = "Code"; ws.Cell(1, 2).Value = "Name"; ws.Cell(1, 3).Value = "Room";
            ws.Cell(2, 1).Value = "C002"; ws.Cell(2, 2).Value = "Bo Le"; ws.Cell(2, 3).Value = "lab b";
            wb.SaveAs(xlsx);
        }
        var excel = operate.BuildImportDialog(xlsx);
        excel.RoomAssign!.Column = excel.OptionalColumns.Single(c => c.Index == 2);
        Assert.True(await excel.SaveAsync());
        operate.ReloadNow();
        Assert.Equal(lab, operate.Candidates.Single(c => c.Data.Code == "C002").Data.RoomId);
        // C002 is deselected so the bulk actions below reach only Ann.
        operate.Candidates.Single(c => c.Data.Code == "C002").IsSelected = false;

        // Starting the subject moves its status to Testing.
        operate.StartSubjectCommand.Execute(null);
        Assert.Equal(PelbeTec.Server.Core.Dashboard.ExamStatus.Testing, state.Server.Subject(id)!.Status);
        row.IsSelected = true;
        operate.RecountSelection();
        // Adds 300 seconds, then a warning that deducts 25, to the selected candidate.
        await operate.ApplyAdjustTimeAsync(300);
        await operate.BulkWarn25Command.ExecuteAsync(null);
        var c = state.Server.Candidate(row.Id)!;
        Assert.Equal((300, 25), (c.ExtraSeconds, c.Penalty));
        var detail = operate.BuildCandidateDetail(row.Id);
        Assert.True(detail.HasViolation);
        await detail.ClearViolationCommand.ExecuteAsync(null);
        // Clearing the violation in the detail view sets the penalty back to 0.
        Assert.Equal(0, state.Server.Candidate(row.Id)!.Penalty);
        operate.Dispose();
    }

    [AvaloniaFact]
    public async Task S11_a_seated_candidate_moved_to_a_smaller_room_leaves_the_old_seat_and_stays_in_the_seating_export()
    {
        var (shell, state, id, operate) = await OpenSubjectAsync("Seating");
        await using var _ = shell;
        // A 2 × 5 hall and a 2 × 2 nook.
        var hall = await state.Server.AddRoomAsync("Hall", 10, null, 2, 5, null);
        var nook = await state.Server.AddRoomAsync("Nook", 4, null, 2, 2, null);
        // Only the hall is scheduled, so seating arranges everyone there.
        await state.Server.SaveSchedulesAsync(id, [(hall, null, "")]);
        var test = state.Server.SubjectTests(id).First().TestId;
        for (int i = 1; i <= 5; i++)
            await state.Server.AddCandidateAsync(id, test, $"0{i}", $"Cand {i}", $"S00{i}", "", null, null, null);
        var seating = new SubjectSeatingViewModel(state, id);
        await seating.ArrangeCommand.ExecuteAsync(null);
        operate.ReloadNow();
        // Picks the candidate seated at 0,4, a seat whose second number does not exist in a 2 × 2
        // room.
        var moved = operate.Candidates.Single(c => state.Server.Candidate(c.Id)!.SeatNo == "0,4");

        moved.IsSelected = true;
        operate.RecountSelection();
        await operate.ApplyAssignRoomAsync(nook);
        var seat = state.Server.Candidate(moved.Id)!.SeatNo?.Split(',').Select(int.Parse).ToArray();
        // After the move the seat is expected to be cleared or to fit inside the nook.
        Assert.True(seat is null || (seat[0] < 2 && seat[1] < 2), $"seat {state.Server.Candidate(moved.Id)!.SeatNo} outside the 2×2 room");
        var xlsx = Path.Combine(Directory.CreateTempSubdirectory("pt-seat").FullName, "seating.xlsx");
        seating.ExportTo(xlsx);
        using var wb = new XLWorkbook(xlsx);
        // Each seat cell's first line is the candidate number, so the moved candidate must still
        // be listed.
        Assert.Contains(wb.Worksheets.SelectMany(ws => ws.CellsUsed()), c => c.GetString().Split('\n')[0] == moved.Data.Sbd);
        operate.Dispose();
    }

    [AvaloniaFact]
    public async Task S12_the_proctor_approves_a_machine_switch_and_an_exit_from_the_subject_page()
    {
        var (shell, state, id, operate) = await OpenSubjectAsync("Biology");
        await using var _ = shell;
        using var __ = operate;
        var add = operate.BuildCandidateDialog(null);
        add.CandidateCode = "C009"; add.FullName = "Cy Vo"; add.CandidateNo = "09";
        Assert.True((await add.SaveAsync()).Ok);
        operate.StartSubjectCommand.Execute(null);

        // The exam server listens on the port OpenNewExamAsync published.
        var port = int.Parse(Environment.GetEnvironmentVariable("PELBETEC_PORT")!);
        async Task<HubConnectionManager> SignInAsync(string machine)
        {
            var hub = new HubConnectionManager { ClientId = machine };
            await hub.ConnectAsync("127.0.0.1", port);
            Assert.True((await hub.LoginAsync("C009", "", machine))!.Ok);
            return hub;
        }
        await using var first = await SignInAsync("pc-a");
        Assert.True((await first.JoinSubjectAsync(id, "pc-a"))!.Ok);
        var taken = new TaskCompletionSource<string>();
        // The first machine is told when another machine takes over its session.
        first.SessionTakenOver += m => taken.TrySetResult(m);
        await using var second = await SignInAsync("pc-b");
        // Joining from a second machine while the first holds the session raises a switch request
        // for the proctor.
        await second.JoinSubjectAsync(id, "pc-b");
        operate.ReloadNow();
        await operate.ApproveSwitchCommand.ExecuteAsync(Assert.Single(operate.SwitchRequests));
        await taken.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Empty(operate.SwitchRequests);
        // After approval the second machine joins normally.
        Assert.True((await second.JoinSubjectAsync(id, "pc-b"))!.Ok);

        var released = new TaskCompletionSource<string>();
        second.ExitApproved += m => released.TrySetResult(m);
        // An exit request waits for the proctor; approving it raises ExitApproved on the hub.
        await second.RequestExitAsync();
        operate.ReloadNow();
        await operate.ApproveExitCommand.ExecuteAsync(Assert.Single(operate.ExitRequests));
        await released.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Empty(operate.ExitRequests);
    }

    [Fact]
    public void S13_the_item_analysis_report_draws_its_charts()
    {
        // Builds an item with fixed counts and indices and only its number, bands and quality
        // varying.
        ItemAnalysisDto Item(int n, ItemQuality q, DifficultyBand d, DiscriminationBand r) => new(n, $"Q{n}", "<p>q</p>", "single", 1, 10, 10, 6, 0.6, 0.4, 0, true,
            0.35, null, d, r, q, "", [], false, []);
        var data = new ExamAnalysisDto("Math", 10, 2, 6.5,
            [Item(1, ItemQuality.Good, DifficultyBand.Moderate, DiscriminationBand.Good), Item(2, ItemQuality.Poor, DifficultyBand.Hard, DiscriminationBand.Negative)],
            2, 0.7, 0.7, 1.1, 6.5, 1.2, 10, [5, 6, 7, 8]);
        var html = AnalysisReport.Compile(data, new OrgConfig(), DateTime.Now);
        Assert.Contains("<h2 class=\"sec\">1. ", html);
        // The report includes its numbered sections and its charts block.
        Assert.Contains("class=\"charts\"", html);
        // A row for each difficulty (5), discrimination (6) and quality (5) band.
        Assert.Equal(16, html.Split("<div class=\"hb\">").Length - 1);
    }

    [Fact]
    public async Task S14_auto_print_of_answer_sheets_is_refused_on_the_free_tier()
    {
        // The free tier cannot export reports, so saving auto-print settings is expected to fail.
        Assert.False(LicenseGate.CanExportReport);
        var config = new AutoPrintConfigViewModel { Enabled = true, PrinterName = "PDF" };
        Assert.False(await config.SaveAsync(null));
        // The refused save leaves the stored setting off.
        Assert.False(AutoPrintSettings.Current.Enabled);
        // An unknown printer name returns PrinterUnavailable.
        var missing = await SilentPrinter.PrintHtmlAsync("<p>x</p>", "no-such-printer-" + Guid.NewGuid().ToString("N"), false);
        Assert.Equal(PrintOutcome.PrinterUnavailable, missing.Outcome);
    }

    [Fact]
    public async Task C10_the_telemetry_queue_goes_to_the_telemetry_service_only_while_telemetry_is_on()
    {
        var p = TestPorts.Free();
        using var service = new HttpListener();
        service.Prefixes.Add($"http://127.0.0.1:{p}/");
        service.Start();
        // The telemetry service address comes from this variable, pointed at the local listener.
        Environment.SetEnvironmentVariable("PELBETEC_TELEMETRY_URL", $"http://127.0.0.1:{p}/batch");
        // Telemetry starts switched off.
        PelbeTec.Server.App.Program.InitTelemetry(false);
        var queue = new TelemetryQueue(Path.Combine(AppDataPaths.Root, "telemetry.db"), new TelemetryContext());
        // The queue file lives in the shared app data root, so leftovers from other runs are
        // cleared first.
        queue.Clear();
        queue.EnqueueUnique("error", TelemetryPriority.Error, "{}");
        var request = service.GetContextAsync();
        Track.Flush();
        // With telemetry off, no request arrives within a second and the event stays queued.
        Assert.NotSame(request, await Task.WhenAny(request, Task.Delay(1000)));
        Assert.Equal(1, queue.Count());

        Track.Enabled = true;
        // Once enabled, the flush posts the queued batch.
        Track.Flush();
        var ctx = await request.WaitAsync(TimeSpan.FromSeconds(10));
        var ids = JsonDocument.Parse(ctx.Request.InputStream).RootElement.GetProperty("events").EnumerateArray()
            .Select(e => e.GetProperty("event_id").GetString());
        // The reply lists the sent event ids as accepted, which lets the queue delete them.
        await ctx.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { ok = true, accepted = ids }));
        ctx.Response.Close();
        await Until(() => queue.Count() == 0);
        // Switched off again so other tests send nothing.
        Track.Enabled = false;
    }

    [Fact]
    public void Room_values_of_an_Excel_file_map_onto_the_exam_rooms_by_name()
    {
        var columns = new System.Collections.ObjectModel.ObservableCollection<ColumnOption>
        { new() { Index = -1, Display = "skip" }, new() { Index = 0, Display = "Room" } };
        // Rooms with ids 7 and 8 are the targets for the column's values.
        var rooms = new ImportAssignColumn("Room", [new AssignTarget(7, "P-03"), new AssignTarget(8, "P-04")], columns);
        // The first row is the header; "p03" appears twice.
        List<string[]> grid = [["Room"], ["p03"], ["P 04"], ["Gym"], ["p03"]];
        rooms.Column = columns[1];
        rooms.RebuildMaps(grid, 1);
        // "p03" and "P 04" are expected to match the rooms by name despite case, spaces and
        // dashes, while "Gym" matches nothing.
        Assert.Equal((7, 8, null), (rooms.Resolve(["p03"]), rooms.Resolve(["P 04"]), rooms.Resolve(["Gym"])));
        // Only "Gym" is unmatched; the repeated "p03" does not add to the count.
        Assert.Equal(1, rooms.UnmatchedCount);
        // A target chosen by hand for an unmatched value is used from then on.
        rooms.Entries.Single(e => e.Value == "Gym").Target = new AssignTarget(8, "P-04");
        Assert.Equal(8, rooms.Resolve(["Gym"]));
    }

    [Fact]
    public void A_port_held_by_this_process_counts_as_its_own()
    {
        // Port 0 lets the system choose a free port.
        using var l = new TcpListener(IPAddress.Any, 0);
        l.Start();
        // The port is held by this process, so it is reported in use and owned by itself.
        var status = PortGuard.CheckTcp(((IPEndPoint)l.LocalEndpoint).Port);
        Assert.False(status.Free);
        Assert.True(status.OwnerIsSelf);
    }
}
