using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeTec.Server.App.ViewModels;

namespace PelbeTec.Server.App.Views;

/// <summary>
/// 슬롯 추가 전용 미니창 — 슬롯명/시각 입력 후 "슬롯 추가".
/// 현재 과목(SubjectScheduleViewModel) 컨텍스트로 슬롯을 추가/삭제한다.
/// </summary>
public partial class AddSlotDialog : Window
{
    public AddSlotDialog()
    {
        InitializeComponent();
    }

    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        // Without a SubjectScheduleViewModel DataContext the click does nothing; Enter also
        // triggers this, since the button is IsDefault.
        if (DataContext is SubjectScheduleViewModel vm)
            await vm.AddSlotCommand.ExecuteAsync(null);
    }

    // '취소'가 아니라 '닫기' — 단순히 창을 닫는다.
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
