/*
 * Checks the Excel import choices when the user saves, and turns them into an ExcelImportResult on
 * the view model. The checks run in order: value column, name column, at least one target, then
 * each target's session, room map and slot map. The first failure shows a message and keeps the
 * dialog open. After a result is stored, a copy of the source file and its SHA-256 are written
 * under the results folder as a record.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Avalonia.Controls;
using PelbeTec.Hosting.Localization;
using PelbeTec.Server.App.ViewModels;
using PelbeTec.Server.Core;

namespace PelbeTec.Server.App.Views;

public partial class ExcelImportDialog : Window
{
    public ExcelImportDialog() { InitializeComponent(); }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void OnSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Without the expected view model, Save does nothing.
        if (DataContext is not ExcelImportDialogVm vm) return;
        var imp = vm.Importer;
        if (imp.ValueSubject == null)
        {
            ThemedMessageBox.ShowAsync(TMsg.X("srv_pick_value_column"));
            return;
        }
        if (imp.ValueName == null)
        {
            ThemedMessageBox.ShowAsync(TMsg.X("srv_pick_name_column"));
            return;
        }
        if (imp.Targets.Count == 0)
        {
            ThemedMessageBox.ShowAsync(TMsg.X("srv_create_subject_first"));
            return;
        }
        foreach (var t in imp.Targets)
        {
            if (t.Session == null)
            { ThemedMessageBox.ShowAsync(TMsg.X("srv_pick_session_subject", t.Subject.Code)); return; }
            // Room and slot maps are required only for subjects that declare they need them.
            if (t.Subject.RequiresRoomMapping && t.RoomMap.Count == 0)
            {
                ThemedMessageBox.ShowAsync(TMsg.X("srv_add_room_map_subject", t.Subject.Code));
                return;
            }
            if (t.Subject.RequiresSlotMapping && t.SlotMap.Count == 0)
            {
                ThemedMessageBox.ShowAsync(TMsg.X("srv_add_slot_map_subject", t.Subject.Code));
                return;
            }
        }
        var s = vm.Settings;
        DateOnly? birthDate = null;
        // A default birth date is required only when a birth-date column is chosen. Without such a
        // column, text that does not parse is dropped and the date stays null.
        if (imp.BirthDateColumn != null
            && !DateOnly.TryParse(imp.DefaultBirthDate?.Trim(), out var bd))
        {
            ThemedMessageBox.ShowAsync(TMsg.X("srv_set_default_birth"));
            return;
        }
        else if (DateOnly.TryParse(imp.DefaultBirthDate?.Trim(), out var parsed))
        {
            birthDate = parsed;
        }

        vm.Result = new ExcelImportResult
        {
            StartRow = Math.Max(1, imp.StartRow),
            NameColumn = imp.ValueName,
            GivenNameColumn = imp.GivenNameColumn,
            ValueColumn = imp.ValueSubject,
            GenderColumn = imp.GenderColumn,
            BirthDateColumn = imp.BirthDateColumn,
            ReservedColumn = imp.ReservedColumn,
            DefaultBirthDate = birthDate,
            Targets = imp.Targets,
            DefaultReservedSeats = s.ReservedSeats,
            DefaultNearFrontSeats = s.NearFrontSeats,
            DefaultNoMobile = s.NoMobile,
            DefaultNoBook = s.NoBook,
            DefaultNoCalculator = s.NoCalculator,
            DefaultCases = s.QrCases,
            DefaultRules = s.Rules.ToList(),
        };
        // The copy is made after Result is set, so a failed copy cannot stop the import.
        TrySaveSourceCopy(vm.SourcePath);
        Close();
    }

    private static void TrySaveSourceCopy(string? sourcePath)
    {
        try
        {
            if (sourcePath is null || !File.Exists(sourcePath)) return;
            // Each save gets its own folder, made from the exam name with the folder-name helper
            // applied, the day, and the time down to milliseconds, so repeated saves do not
            // overwrite each other.
            var stempDir = Path.Combine(ExamPaths.ResultsDir, DirNames.SanitizeDirName(ExamPaths.ExamName),
                $"{DateTime.Now:yyyy-MM-dd}", DateTime.Now.ToString("HHmmss_fff"));
            Directory.CreateDirectory(stempDir);
            var dest = Path.Combine(stempDir, Path.GetFileName(sourcePath));
            File.Copy(sourcePath, dest, overwrite: true);
            // The hash is taken from the source file's bytes and stored beside the copy as hex
            // text.
            File.WriteAllText(Path.Combine(stempDir, "source.sha256"), Sha256Hex(File.ReadAllBytes(sourcePath)));
        }
        catch { /* best-effort */ }
    }

    private static string Sha256Hex(byte[] bytes)
    {
        var h = SHA256.HashData(bytes);
        // The dashes are removed and the text lowered, so the bytes AB 01 give "ab01".
        return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
    }
}
