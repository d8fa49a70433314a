namespace PelbeTec.ExamKeywords;

// ===== Keyword theo PART TYPE (mỗi loại: anywhere / heading_only / words) =====
public sealed class PartTypeKeys
{
    /// <summary>
    /// Defaults to an empty array, so a part type with no keywords for a role matches nothing
    /// instead of throwing when iterated.
    /// </summary>
    public string[] Anywhere = new string[0];   // “attend anywhere” (TRUE_FALSE + câu)
    public string[] HeadingOnly = new string[0];   // “attend heading only” (FALSE/ESSAY)
    public string[] Words = new string[0];   // từ mang nghĩa của TYPE (bỏ Essay vì không cần)
}

/// <summary>
/// Toàn bộ keyword cho 1 ngôn ngữ (vi hoặc en).
/// Nạp từ đầu vào (multi-line mỗi từ khóa/phrase 1 dòng).
/// </summary>
public sealed class LanguageKeywords
{
    /// <summary>
    /// Unlike the arrays further down, these fields have no initializer and stay null until the
    /// loader assigns them.
    /// </summary>
    public string Code;
    public string[] QuestionWords;
    public string[] PartWords;
    public string[] AnswerWords;
    public string[] SolutionWords;
    public string[] TrueWords;
    public string[] FalseWords;
    public string[] NotPartLeads;

    // Mở rộng: exercise/reply/choice line(+) anywhere; solution markers: last token + phrases
    public string[] ExerciseWords = new string[0];
    public string[] ReplyWords = new string[0];

    // Dấu hiệu CHOICE chủ động trong thân part (dòng bắt đầu bằng A. / B) ...)
    public string[] ChoiceLineWords = new string[0];

    // Lời giải: dấu hiệu trực tiếp ở cuối dòng (sau từ solution) + khi là cụm câu
    public string[] SolutionMarkerExtra = new string[0];

    // ===== Keyword mới: Kết quả =====
    public string[] ResultWords = new string[0];

    /// <summary>
    /// Each part type starts with its own empty key set, so all four are non-null even when the
    /// input lists nothing for them.
    /// </summary>
    public PartTypeKeys TrueFalse = new PartTypeKeys();
    public PartTypeKeys ShortAnswer = new PartTypeKeys();
    public PartTypeKeys Essay = new PartTypeKeys();
    public PartTypeKeys Choice = new PartTypeKeys();

    // SHORTANSWER raw tokens (dùng để dò “token THƯỜNG = danh từ/chữ/chữ số/biến”)
    public string[] ShortAnswerRaw = new string[0];

    // SHORTANSWER noun_phrase (đã demux + expand)
    public string[] NounsAfter = new string[0]; // => Target SS: PHẦN ĐẦU
    public string[] NounsBefore = new string[0];// => Target SS: PHẦN SAU
    public string[] Connectors = new string[0];

    // MATCHING: phrase + raw
    public string[] MatchingPhrases = new string[0];
    public string[] MatchingPhrasesRaw = new string[0];

    // ===== Keyword mới =====
    public string[] FixedOptionPhrases = new string[0];   // -> OK FIXED in choice sub
    public string[] LetterLeads = new string[0];          // -> Target letter (head/leads)
    public string[] LetterConnectors = new string[0];     // -> Target letter (connectors allowed)
    public string[] EssayTypeTokens = new string[0];      // -> Disambiguation for essay/short/rearrange

    // ===== SUB HEADER keywords (base theo định dạng Excel/Word) =====
    // CONTENT: Question / Key / Answer (+ choice types nếu cần)
    public string[] ContentHeaders = new string[0];
    // TYPE: True-False, Short answer, Essay (+ biến thể)
    public string[] TypeHeaders = new string[0];
    // CODE: Code/ID…
    public string[] CodeHeaders = new string[0];
    // KEY số: “Key” (phân biệt với key số)
    public string[] KeyHeaders = new string[0];
    // FIXED
    public string[] FixedHeaders = new string[0];
    // MATCHING
    public string[] MatchingHeaders = new string[0];
}

/// <summary>The kind of part a heading names (the keys of <see cref="LanguageKeywords"/>).</summary>
public enum PartKind { Choice, TrueFalse, ShortAnswer, Essay }
