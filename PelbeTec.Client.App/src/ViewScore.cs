using PelbeTec.Shared.Exam;

namespace PelbeTec.Client.App;

/// <summary>The result screen's name for <see cref="ViewScoreMode"/>: the breakdown without answers is the question grid.</summary>
public enum ViewScore
{
    Grid = ViewScoreMode.Detail,
}
