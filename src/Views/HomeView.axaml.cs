/*
 * Avalonia control code-behind whose click handler copies the view model's connected IP text to
 * the clipboard.
 */
using Avalonia.Controls;
using ZalmeRa.App.ViewModels;

namespace ZalmeRa.App.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    private async void CopyIp_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not HomeViewModel vm || vm.ConnectedIpText is null) return;
        var tl = TopLevel.GetTopLevel(this);
        // The clipboard comes from the hosting top level, so nothing is copied if the control is
        // detached or no clipboard is available.
        if (tl?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(vm.ConnectedIpText);
    }
}
