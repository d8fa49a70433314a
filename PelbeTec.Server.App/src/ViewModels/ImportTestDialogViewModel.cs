using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Modal import flow sharing one UI/flow across formats; only where imported content is
/// saved, which duration it offers and the file chooser's filter/title change. Opened for a test
/// (<see cref="ITestImportTarget"/>) or the question library (<see cref="LibraryImportTarget"/>).</summary>
public sealed partial class ImportTestDialogViewModel : ObservableObject
{
    private readonly ITestImportTarget _target;
    private ImportTest? _parsed;

    [ObservableProperty] private string _testName = "", _fileName = "", _previewHtml = "", _status = "";
    [ObservableProperty] private bool _busy, _hasFile;
    [ObservableProperty] private string _tpkPassword = "";
    /// <summary>Set by the dialog: TPK packages are encrypted, Word/QTI inputs are plain.</summary>
    public ImportSource Source { get; }
    public bool IsWord => Source == ImportSource.Word;
    public bool IsTpk => Source == ImportSource.Tpk;
    public bool IsLibraryTarget => !_target.SupportsDuration;

    /// <summary>QTI durations arrive in minutes (0 = not given); offer to apply them as the
    /// test time limit since QTI has nothing else to carry the limit.</summary>
    [ObservableProperty] private double _qtiDurationMinutes;
    [ObservableProperty] private bool _showApplyDuration;
    [ObservableProperty] private bool _applyDuration = true;

    /// <summary>Label listing which subjects will receive the imported test ("3 môn Toán và ...").</summary>
    [ObservableProperty] private string _subjectLabel = "";

    /// <summary>Set true after a successful save so the host window closes.</summary>
    public bool Saved { get; private set; }

    /// <summary>Rewrite base for relative QTI paths in the preview (absolute file access).</summary>
    public string BaseUri => _target.PreviewBaseUri;
    /// <summary>Absolute path of the bundled sample document, or null when the file isn't present
    /// (so the subtitle/preview surfaces degrade to the plain label instead of a dead link).</summary>
    public string? SampleFilePath
    {
        get
        {
            var path = Path.Combine(System.AppContext.BaseDirectory, "Templates", "Cac_mau_cau_hoi_vi_du.docx");
            return File.Exists(path) ? path : null;
        }
    }

    // ---- Convert Word → question table (self-contained step inside this dialog) ---------------

    [ObservableProperty] private bool _showConvert;
    [ObservableProperty] private bool _convertBusy;
    [ObservableProperty] private string _convertSourceName = "";
    [ObservableProperty] private string _convertStatus = "";
    [ObservableProperty] private bool _hasConvertSource;
    private string? _convertSourcePath;

    public ImportTestDialogViewModel(ITestImportTarget target, ImportSource source = ImportSource.Word)
    {
        _target = target;
        Source = source;
        // The suggested name numbers past the target's existing count; for example, with 4
        // existing it suggests the fifth.
        TestName = Loc.F("common.test", target.ExistingCount + 1);
        Status = source switch
        {
            ImportSource.Tpk => Loc.T("srv.select_a_test_package_tpk_and"),
            ImportSource.Qti => Loc.T("srv.select_a_qti_package_zip_xml"),
            _ => Loc.T("srv.select_a_word_file_docx_to"),
        };
    }

    public string DialogTitle => Source switch
    {
        ImportSource.Tpk => Loc.T("srv.import_test_from_tpk_package"),
        ImportSource.Qti => Loc.T("srv.import_test_from_qti"),
        _ => Loc.T("srv.import_test_from_word"),
    };

    /// <summary>Parses <paramref name="path"/> in the background and shows a preview.</summary>
    public async Task LoadFileAsync(string path)
    {
        // Busy is shared with SaveAsync, so a save cannot start while a file is still being
        // parsed, and vice versa.
        if (Busy) return;
        Busy = true;
        Status = Source switch
        {
            ImportSource.Tpk => Loc.T("srv.opening_tpk_package"),
            ImportSource.Qti => Loc.T("srv.reading_qti_package"),
            _ => Loc.T("srv.reading_test_from_word_may_take"),
        };
        // Reset the duration offer so a file without a duration never inherits the previous file's
        // time limit.
        ShowApplyDuration = false;
        QtiDurationMinutes = 0;
        try
        {
            // The previous parse is discarded before the new one starts, so a failed load leaves
            // nothing to save; the catch below then clears _parsed so Save refuses.
            if (_parsed is not null) _target.Discard(_parsed);
            var parsed = Source switch
            {
                ImportSource.Tpk => await _target.ParseTpkAsync(path,
                    string.IsNullOrEmpty(TpkPassword) ? null : TpkPassword),
                ImportSource.Qti => await _target.ParseQtiAsync(path),
                _ => await _target.ParseWordAsync(path),
            };
            _parsed = parsed.Test;
            var warnings = parsed.Warnings;
            if (parsed.DurationMinutes > 0)
            {
                QtiDurationMinutes = parsed.DurationMinutes;
                // Library targets never show the offer, which also keeps SaveAsync from applying a
                // duration for them.
                ShowApplyDuration = _target.SupportsDuration;
                ApplyDuration = true; // default on; unchecking saves it as unlimited
            }
            FileName = Path.GetFileName(path);
            HasFile = true;
            int sub = 0;
            // Counts child questions under each top-level one; for example, three questions with
            // 2, 0 and 1 children give sub = 3.
            foreach (var q in _parsed.Questions) sub += q.InverseParent.Count;
            PreviewHtml = _target.BuildPreviewHtml(_parsed);
            var msg = sub > 0
                ? Loc.F("srv.read_top_level_questions_sub_questions", _parsed.Questions.Count, sub)
                : Loc.F("srv.read_questions", _parsed.Questions.Count);
            // Only the first warning's text is shown, alongside the total warning count.
            if (warnings.Count > 0) msg += " " + Loc.F("srv.warnings", warnings.Count, warnings[0]);
            Status = Loc.F("srv.check_the_preview_then_click_save", msg);
        }
        catch (Exception ex)
        {
            _parsed = null;
            HasFile = false;
            PreviewHtml = "";
            Status = Loc.F("srv.error_reading_test", ex.Message);
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void GoConvert()
    {
        ShowConvert = true;
        // The hint is set only the first time, so returning to this step keeps the last conversion
        // result.
        if (string.IsNullOrEmpty(ConvertStatus)) ConvertStatus = Loc.T("srv.select_a_word_test_file_free");
    }

    [RelayCommand]
    private void BackToImport() => ShowConvert = false;

    public void SetConvertSource(string path)
    {
        _convertSourcePath = path;
        ConvertSourceName = Path.GetFileName(path);
        HasConvertSource = true;
        ConvertStatus = Loc.F("srv.selected_click_save_as_word_table", ConvertSourceName);
    }

    public async Task ConvertToTableAsync(string destPath)
    {
        // ConvertBusy is separate from Busy, so a conversion does not block loading or saving an
        // import.
        if (ConvertBusy) return;
        if (string.IsNullOrEmpty(_convertSourcePath))
        {
            ConvertStatus = Loc.T("srv.no_source_file_selected_for_conversion");
            return;
        }
        ConvertBusy = true;
        ConvertStatus = Loc.T("srv.converting_to_table_format_formulas_imag");
        try
        {
            var count = await _target.ConvertWordToTableAsync(_convertSourcePath, destPath);
            ConvertStatus = Loc.F("srv.saved_questions_open_the_word_file", Path.GetFileName(destPath), count);
        }
        catch (Exception ex) { ConvertStatus = Loc.F("srv.conversion_error", ex.Message); }
        finally { ConvertBusy = false; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (Busy) return;
        if (_parsed is null) { Status = Loc.T("srv.no_test_to_save_yet_select"); return; }
        if (string.IsNullOrWhiteSpace(TestName)) { Status = Loc.T("srv.enter_a_test_name"); return; }
        Busy = true;
        Status = Loc.T("srv.saving_test");
        try
        {
            // The test is saved before the duration is applied, so an exception from
            // ApplyDurationAsync leaves the test saved while Saved stays false and the error is
            // shown.
            var qCount = await _target.SaveAsync(_parsed, TestName.Trim());
            var durationNote = "";
            // All four conditions must hold: a duration-capable target, an offered duration, a
            // checked box and a positive value.
            if (_target.SupportsDuration && ShowApplyDuration && ApplyDuration && QtiDurationMinutes > 0)
            {
                // Converts minutes to whole seconds; for example, 45.5 minutes becomes 2730
                // seconds.
                await _target.ApplyDurationAsync((int)Math.Round(QtiDurationMinutes * 60));
                durationNote = " " + Loc.F("srv.time_limit_set_to_minutes", QtiDurationMinutes);
            }
            Saved = true;
            Status = Loc.F("srv.saved_test_questions", TestName.Trim(), qCount, durationNote);
        }
        catch (Exception ex) { Status = Loc.F("srv.error_saving_test", ex.Message); }
        finally { Busy = false; }
    }
}
