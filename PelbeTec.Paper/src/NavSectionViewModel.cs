/*
 * Represents one tab of the navigation column. It holds a page index, a title, the question cells
 * shown under the tab and a timed flag, plus bindable text for the timer, status and answered
 * count. The progress text is computed in the constructor and is not updated on its own, so
 * callers must run UpdateProgress after answers change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Shared;

namespace PelbeTec.Paper;

/// <summary>导航列的一个 section（标签页式：同一时刻只显示一个 section 的内容 + 计时码 + 统计）。</summary>
public sealed partial class NavSectionViewModel : ObservableObject
{
    /// <summary>对应 PaperViewModel.Pages[PageIndex]。</summary>
    public int PageIndex { get; }

    /// <summary>标签标题（本节考试名称）。</summary>
    public string Title { get; }

    /// <summary>该 section 下全部题号块。</summary>
    public IReadOnlyList<QuestionViewModel> Cells { get; }

    /// <summary>是否计时。</summary>
    public bool Timed { get; }

    /// <summary>是否为当前标签。</summary>
    [ObservableProperty]
    private bool _isActive;

    /// <summary>计时码文本（默认为空串）。</summary>
    [ObservableProperty]
    private string _timerText = "";

    /// <summary>section 级状态文本。</summary>
    [ObservableProperty]
    private string _statusText = "";

    /// <summary>该 section 的统计：已答/总数。</summary>
    [ObservableProperty]
    private string _progressText = "";

    public NavSectionViewModel(int pageIndex, string title, IReadOnlyList<QuestionViewModel> cells, bool timed)
    {
        PageIndex = pageIndex;
        Title = title;
        Cells = cells;
        Timed = timed;
        // This call counts Cells, so it must run after Cells is assigned. For example, 3 answered
        // cells out of 10 formats common.answered with 3 and 10.
        UpdateProgress();
    }

    /// <summary>重算本 section 的统计。</summary>
    public void UpdateProgress()
        => ProgressText = Loc.F("common.answered", Cells.Count(c => c.IsAnswered), Cells.Count);
}
