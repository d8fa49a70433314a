/*
 * Defines the per-question view models of an exam paper: a base class that copies the DTO fields,
 * and one subclass for each answer shape (single choice, multiple choice, yes/no statements,
 * ordering, free text, file or audio upload). Create picks the subclass from the DTO. Each
 * subclass turns user edits into a serialized answer string and passes it to Emit, which raises
 * AnswerChanged with the question Id and then notifies IsAnswered. Restore goes the other way: it
 * parses a stored answer back into state, and in most subclasses that also emits through the same
 * change handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Paper;

/// <summary>
/// 单道题目的基础视图模型：题号/HTML/分值、已答未答状态，把每次作答变化统一抛出 AnswerChanged
/// 交给会话层收集。子类按题型覆盖选项区与「已作答」的判定方式。
/// </summary>
public abstract partial class QuestionViewModel : ObservableObject
{
    public int Id { get; }
    public int Number { get; }
    public string Html { get; }
    public double Score { get; }
    public QuestionType Type { get; }
    public int DisplayType { get; }
    public int ChildCols { get; }
    public string Code { get; }

    /// <summary>该题占据的题数（叶子题为 1，子类可重写）。</summary>
    public virtual int LeafCount => 1;

    /// <summary>题号展示：只占 1 题时为「N」，否则为「N-M」（起止序号）。</summary>
    public string DisplayLabel => LeafCount <= 1 ? Number.ToString() : $"{Number}-{Number + LeafCount - 1}";

    [ObservableProperty]
    private bool _isFlagged;

    /// <summary>是否为当前正在作答的题目；变化时镜像给子题。</summary>
    [ObservableProperty]
    private bool _isCurrent;

    /// <summary>是否锁定作答；变化时镜像给子题。</summary>
    [ObservableProperty]
    private bool _isLocked;

    /// <summary>当前该题是否已作答。</summary>
    public abstract bool IsAnswered { get; }

    /// <summary>倒灌该题作答数据（null/空=无），子类各自解析。</summary>
    public abstract void Restore(string? answersText);

    /// <summary>作答变化：questionId + 序列化后的 answersText（null 表示未答；纯文本题型直接给原文本）。</summary>
    public event Action<int, string?>? AnswerChanged;

    protected QuestionViewModel(int number, QuestionDto q)
    {
        Id = q.Id;
        Number = number;
        Html = q.Html;
        Score = q.Score;
        Type = q.Type;
        DisplayType = q.DisplayType;
        ChildCols = q.ChildCols;
        Code = q.Code;
    }

    /// <summary>
    /// The id is a parameter, so a caller can raise an answer for an id other than its own.
    /// </summary>
    protected void RaiseAnswer(int id, string? text) => AnswerChanged?.Invoke(id, text);

    /// <summary>作答发生变化时调用：抛出序列化的 answersText（null 表示未答）+ 通知 IsAnswered。</summary>
    protected void Emit(string? text)
    {
        // AnswerChanged is raised before IsAnswered is notified. Subclasses update their state
        // before calling Emit, so IsAnswered already shows the new value when handlers run.
        RaiseAnswer(Id, text);
        OnPropertyChanged(nameof(IsAnswered));
    }

    /// <summary>把自身的可见性类状态（当前题/锁定）镜像给子题（默认无操作）。</summary>
    protected virtual void MirrorStateToChildren()
    {
    }

    /// <summary>
    /// These generated hooks run only when the value really changes. The base MirrorStateToChildren
    /// does nothing, so only overriding subclasses pass the state on.
    /// </summary>
    partial void OnIsCurrentChanged(bool value) => MirrorStateToChildren();
    partial void OnIsLockedChanged(bool value) => MirrorStateToChildren();

    /// <summary>根据题型 + 展示形式创建对应视图模型。</summary>
    public static QuestionViewModel Create(int number, QuestionDto q)
    {
        // Order matters: any DTO with children becomes a paragraph question whatever its type, so
        // the display checks below apply only to questions without children.
        if (q.Children is { Count: > 0 })
            return new ParagraphQuestionViewModel(number, q);
        // 文件上传/音频录制（Other 类型）。
        if (q is { Type: QuestionType.Other, DisplayType: QDisplay.EssayFile })
            return new FileSubmissionQuestionViewModel(number, q);
        if (q is { Type: QuestionType.Other, DisplayType: QDisplay.EssayAudio })
            return new AudioRecordingQuestionViewModel(number, q);
        // 排序题（DisplayType 7）。
        if (q is { Type: QuestionType.MultipleChoice, DisplayType: QDisplay.Arrange })
            return new ArrangeQuestionViewModel(number, q);
        // Any type not listed becomes a single-choice model. Other-type questions that are neither
        // file nor audio end up here as free text.
        return q.Type switch
        {
            QuestionType.YesNo => new YesNoQuestionViewModel(number, q),
            QuestionType.MultipleChoice => new MultipleChoiceQuestionViewModel(number, q),
            QuestionType.FillBlank or QuestionType.ShortAnswer
                or QuestionType.Essay or QuestionType.Other => new FillTextQuestionViewModel(number, q),
            _ => new SingleChoiceQuestionViewModel(number, q),
        };
    }
}
/// <summary>上传题基类（文件上传/音频录制）：本端仅记「是否已有文件」标记，
/// 作答 Answers 的形状为 <c>{"count":N}</c>。</summary>
public partial class FileSubmissionQuestionViewModel : QuestionViewModel
{
    [ObservableProperty]
    private bool _hasFiles;

    public FileSubmissionQuestionViewModel(int number, QuestionDto q) : base(number, q) { }

    public override bool IsAnswered => HasFiles;

    /// <summary>
    /// HasFiles drives IsAnswered, so IsAnswered is notified too. No AnswerChanged is raised here.
    /// </summary>
    partial void OnHasFilesChanged(bool value) => OnPropertyChanged(nameof(IsAnswered));

    /// <summary>设置是否已有文件。</summary>
    public void SetHasFiles(bool has) => HasFiles = has;

    public override void Restore(string? answersText)
    {
        // Blank input clears the flag instead of keeping an earlier value.
        if (string.IsNullOrWhiteSpace(answersText)) { HasFiles = false; return; }
        // 形如 {"count":N}：count>0 即视为已作答
        try
        {
            using var doc = JsonDocument.Parse(answersText);
            // {"count":2} gives true. {"count":0}, a missing count or a string count gives false.
            // Malformed JSON, or a number that is not a valid Int32 such as 1.5, ends in the catch
            // and also gives false.
            HasFiles = doc.RootElement.TryGetProperty("count", out var count)
                       && count.ValueKind == JsonValueKind.Number
                       && count.GetInt32() > 0;
        }
        catch { HasFiles = false; }
    }
}

/// <summary>音频录制题（DisplayType=2）：沿用文件上传题的作答口径，IsAnswered 只看附件。</summary>
public sealed class AudioRecordingQuestionViewModel : FileSubmissionQuestionViewModel
{
    public AudioRecordingQuestionViewModel(int number, QuestionDto q) : base(number, q) { }
}
/// <summary>单选题视图模型：作答为所选选项 ID。</summary>
public sealed partial class SingleChoiceQuestionViewModel : QuestionViewModel
{
    public ObservableCollection<OptionViewModel> Options { get; }

    [ObservableProperty]
    private OptionViewModel? _selected;

    public override bool IsAnswered => Selected != null;

    public SingleChoiceQuestionViewModel(int number, QuestionDto q) : base(number, q)
    {
        // Only Id and Html are copied, so every option starts unchecked.
        Options = new ObservableCollection<OptionViewModel>(q.Options.Select(o => new OptionViewModel
        {
            Id = o.Id,
            Html = o.Html,
        }));
    }

    /// <summary>
    /// Emits the selected Id as text, or null when the selection is cleared; choosing option 42
    /// emits "42".
    /// </summary>
    partial void OnSelectedChanged(OptionViewModel? value) => Emit(value?.Id.ToString());

    public override void Restore(string? answersText)
    {
        // Only an integer changes Selected. Null, blank or non-numeric text keeps the current
        // selection. An integer matching no option sets Selected to null, which emits null if
        // something was selected.
        if (int.TryParse(answersText, out var id))
            Selected = Options.FirstOrDefault(o => o.Id == id);
    }
}
/// <summary>判断题的单个陈述：原句 HTML 文本 + 该句的判断（Value null=未答）。</summary>
public sealed partial class YesNoStatementViewModel : ObservableObject
{
    /// <summary>陈述（选项 ID）。</summary>
    public int Id { get; init; }

    /// <summary>陈述原句（HTML）。</summary>
    public string Html { get; init; } = "";

    /// <summary>该句判断；null=未答。</summary>
    [ObservableProperty]
    private bool? _value;
}
/// <summary>判断题「一行一句」：每个句子单独设 1=正确 / 0=错误。作答 = 已设句子的 JSON
/// {"陈述ID":"1"/"0"}，无已设句子 = 未答；全部句子均已判断才算已作答。</summary>
public sealed class YesNoQuestionViewModel : QuestionViewModel
{
    /// <summary>可判断的句子。</summary>
    public IReadOnlyList<YesNoStatementViewModel> Statements { get; }

    /// <summary>
    /// The question counts as answered only when every statement has a value. With no statements it
    /// is never answered, even though a partial answer still emits JSON.
    /// </summary>
    public override bool IsAnswered => Statements.Count > 0
       ? Statements.All(s => s.Value.HasValue)
        : false;

    public YesNoQuestionViewModel(int number, QuestionDto q) : base(number, q)
    {
        Statements = q.Options.Select(o => new YesNoStatementViewModel
        {
            Id = o.Id,
            Html = o.Html,
        }).ToList();
        // Any Value change re-emits. Partial answers send JSON of the statements that are set;
        // when none are set, null is sent.
        foreach (var s in Statements)
            s.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(YesNoStatementViewModel.Value))
                    Emit(Statements.Any(x => x.Value.HasValue) ? Serialize() : null);
            };
    }

    public override void Restore(string? answersText)
    {
        var parsed = ParseMap(answersText);
        // Each Value that changes here already fires its statement handler, so AnswerChanged can
        // fire several times during one restore.
        foreach (var s in Statements)
            s.Value = parsed.TryGetValue(s.Id, out var v) ? v : null;
        // 已答状态变化（未答 ⇄ 已答）必须重新 Emit，否则会话与面板的 isAnswered 不会刷新。
        Emit(Statements.Any(s => s.Value.HasValue) ? Serialize() : null);
    }

    /// <summary>当前作答 JSON：仅已设句子（{"陈述ID":"1"/"0"}，无设置则为空对象）。</summary>
    public string Serialize() => "{" + string.Join(",",
        Statements.Where(s => s.Value.HasValue)
                  .Select(s => $"\"{s.Id}\":\"{(s.Value!.Value ? "1" : "0")}\"")) + "}";

    /// <summary>解析 answersText：形如 {"id":"1"} 的部分作答 JSON（只含已设句子，0 = 错误）。
    /// 值可为字符串或数字形式的 1/0。</summary>
    private static Dictionary<int, bool> ParseMap(string? json)
    {
        var dict = new Dictionary<int, bool>();
        // Text that does not start with '{' after leading whitespace counts as no answer and is
        // never parsed.
        if (string.IsNullOrWhiteSpace(json) || json.TrimStart()[0] != '{') return dict;
        // Parsing completes before enumeration starts, so a parse error leaves the map empty and
        // every statement restores to unset.
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // Keys that are not integers are skipped.
                if (!int.TryParse(p.Name, out var id)) continue;
                // String and numeric forms are both read as text, so {"5":"1","6":0} maps 5 to
                // true and 6 to false. Any other value, such as true or 1.0, leaves that statement
                // unset.
                var raw = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
                // A repeated key overwrites the earlier entry.
                if (raw == "1") dict[id] = true;
                else if (raw == "0") dict[id] = false;
            }
        }
        catch { }
        return dict;
    }
}
/// <summary>多选题视图模型：作答为所选选项 ID（逗号分隔）。</summary>
public sealed class MultipleChoiceQuestionViewModel : QuestionViewModel
{
    public ObservableCollection<OptionViewModel> Options { get; }

    public override bool IsAnswered => Options.Any(o => o.IsChecked);

    public MultipleChoiceQuestionViewModel(int number, QuestionDto q) : base(number, q)
    {
        Options = new ObservableCollection<OptionViewModel>(q.Options.Select(o => new OptionViewModel
        {
            Id = o.Id,
            Html = o.Html,
        }));
        // Every toggle re-emits the whole checked list in Options order. With options 3 and 7,
        // checking 7 and then 3 emits "3,7". Unchecking all emits an empty string, not null.
        foreach (var opt in Options)
            opt.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(OptionViewModel.IsChecked))
                    EmitCsv();
            };
    }

    private void EmitCsv() => Emit(string.Join(",", Options.Where(o => o.IsChecked).Select(o => o.Id)));

    public override void Restore(string? answersText)
    {
        // Unparseable entries become -1 and match no option unless one has that Id. Each IsChecked
        // change below fires EmitCsv, so a restore can emit several times.
        var set = (answersText ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var id) ? id : -1).ToHashSet();
        foreach (var opt in Options)
            opt.IsChecked = set.Contains(opt.Id);
    }
}
/// <summary>排序题视图模型：Options 按入参顺序给出，作答 Order 为当前顺序的选项 ID（逗号分隔），空即未答。</summary>
public sealed partial class ArrangeQuestionViewModel : QuestionViewModel
{
    public IReadOnlyList<OptionViewModel> Options { get; }

    /// <summary>
    /// Options keep their construction order. The user's order lives only in the Order text, which
    /// is not checked against Options.
    /// </summary>
    public override bool IsAnswered => !string.IsNullOrWhiteSpace(Order);

    [ObservableProperty]
    private string _order = "";

    public ArrangeQuestionViewModel(int number, QuestionDto q) : base(number, q)
    {
        Options = q.Options.Select(o => new OptionViewModel { Id = o.Id, Html = o.Html }).ToList();
    }

    /// <summary>
    /// Order is emitted as is, so an empty order emits "" rather than null.
    /// </summary>
    partial void OnOrderChanged(string value) => Emit(value);

    /// <summary>
    /// Null restores as an empty string. Restoring the same text does not emit.
    /// </summary>
    public override void Restore(string? answersText) => Order = answersText ?? "";
}
/// <summary>填空/简答/论述/其他 文本题视图模型：作答为纯文本。</summary>
public sealed partial class FillTextQuestionViewModel : QuestionViewModel
{
    [ObservableProperty]
    private string _text = "";

    public override bool IsAnswered => !string.IsNullOrWhiteSpace(Text);

    public FillTextQuestionViewModel(int number, QuestionDto q) : base(number, q) { }

    /// <summary>
    /// Every keystroke emits the raw text. Whitespace-only text is emitted, but IsAnswered stays
    /// false.
    /// </summary>
    partial void OnTextChanged(string value) => Emit(value);

    /// <summary>
    /// Null restores as empty text, and an unchanged value does not emit.
    /// </summary>
    public override void Restore(string? answersText) => Text = answersText ?? "";
}
