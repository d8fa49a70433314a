using CommunityToolkit.Mvvm.ComponentModel;

namespace PelbeTec.Paper;

/// <summary>选项视图模型：展示 HTML + 选中状态（单选/多选/排序共用）。</summary>
public sealed partial class OptionViewModel : ObservableObject
{
    /// <summary>选项 ID（提交与作答记录的唯一关联键）。</summary>
    public int Id { get; init; }

    /// <summary>选项 HTML 描述。</summary>
    public string Html { get; init; } = "";

    /// <summary>
    /// Multiple choice listens for changes to this property to emit its answer.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;
}
