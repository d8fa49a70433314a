namespace PelbeTec.Shared.Exam;

/// <summary>
/// 題型顯示模式常數 — 老師發卷時選擇，timu.displayType 欄位存這個值。
/// 跨端共用(老師端編輯/學生端作答)都以這 module 為準，避免魔術數散落。
/// </summary>
public static class QDisplay
{
    /// <summary>一般顯示(依題型預設 — 現行行為)</summary>
    public const int Default = 0;

    /// <summary>作答檔(檔案上傳 / 手寫板) — 只對 Essay 有意義</summary>
    public const int EssayFile = 5;
    /// <summary>作答檔(錄音) — 只對 Essay 有意義</summary>
    public const int EssayAudio = 2;

    /// <summary>選擇左右顯示 — 只對 MultipleChoice / MultiSelect / Choices 有意義</summary>
    public const int ChoiceLeftRight = 1;

    /// <summary>配合題連線：左拖到右連線</summary>
    public const int MatchingWire = 6;

    /// <summary>配合題「連線作答」：圓與圓之間拖動拉線作答。</summary>
    public const int MatchingDrag = 8;

    /// <summary>排序題:選項卡拖動排序</summary>
    public const int Arrange = 7;

    /// <summary>段落標示題：格子作答。</summary>
    public const int ParagraphGrid = 9;

    // ---------- 判斷規則 — 放這裡讓跨端呼叫點直接用,不散落判斷 ----------

    /// <summary>該題應顯示為作答檔(上傳/麥克風)而非文字框?
    /// 條件:題型是 Essay 且 displayType 在 {EssayFile=5, EssayAudio=2}。</summary>
    public static bool IsPracticalFile(QuestionType type, int displayType)
        => type == QuestionType.Essay && (displayType == EssayAudio || displayType == EssayFile);

    /// <summary>該題應左右並排?
    /// 條件:displayType == ChoiceLeftRight 且題型 ∈ {MultipleChoice, MultiSelect, Choices}。</summary>
    public static bool IsChoiceLeftRight(QuestionType type, int displayType)
        => displayType == ChoiceLeftRight
           && (type == QuestionType.MultipleChoice || type == QuestionType.MultiSelect || type == QuestionType.Choices);
}
