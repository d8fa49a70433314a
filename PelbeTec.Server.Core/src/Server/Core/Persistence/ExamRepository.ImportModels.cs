/*
 * Mutable data holders describing a test to import: a test carries its questions and parts, and
 * each question carries its answers plus a nested list of child questions of the same type, so
 * questions form a tree. The types hold no logic. List properties start as empty lists, so a new
 * object can be filled by adding items without null checks, while string properties start as null.
 */
using System;
using System.Collections.Generic;

namespace PelbeTec.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
}

public sealed class ImportAnswer
{
    public int Id { get; set; }
    public string HtmlContent { get; set; }
    public bool IsCorrected { get; set; }
    public bool IsFixed { get; set; }
    public float Score { get; set; }
    public int DisplayIndex { get; set; }
    public string Note { get; set; }
}

public sealed class ImportQuestion
{
    public int Id { get; set; }
    public sbyte QuestionType { get; set; }
    public string HtmlContent { get; set; }
    public float Score { get; set; }
    public List<ImportAnswer> Answers { get; set; } = new();
    /// <summary>
    /// Recursive, since each entry is itself an ImportQuestion, so code that walks it must recurse
    /// to reach nested answers.
    /// </summary>
    public List<ImportQuestion> InverseParent { get; set; } = new();
    public string Code { get; set; }
    public sbyte AllowedChoices { get; set; }
    public sbyte DisplayType { get; set; }
    public int ChildCols { get; set; }
    public bool MixChildren { get; set; }
    public string QuestionGroup { get; set; }
    public string Note { get; set; }
}

public sealed class ImportPart
{
    public int DisplayIndex { get; set; }
    public string GroupKey { get; set; }
    public string Html { get; set; }
    /// <summary>
    /// A string, unlike the float Score on questions and answers, so numeric use needs parsing.
    /// </summary>
    public string Score { get; set; }
    public float Duration { get; set; }
    public sbyte QuestionType { get; set; }
    public int LayoutCols { get; set; }
    public bool FixedOrder { get; set; }
}

public sealed class ImportTest
{
    public string Name { get; set; }
    public string AssetScope { get; set; }
    public int TimingScope { get; set; }
    public string PartTimes { get; set; }
    public int QuestionSec { get; set; }
    public List<ImportQuestion> Questions { get; set; } = new();
    public List<ImportPart> Parts { get; set; } = new();
}
