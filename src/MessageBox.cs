using Avalonia.Controls;
using Avalonia.Layout;

namespace ZalmeRa.App;

/// <summary>A small modal window with a text and an OK button.</summary>
public static class MessageBox
{
    public static Task ShowAsync(Window owner, string title, string body)
    {
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 80 };
        var dialog = new Window
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = owner.FlowDirection,
            Background = owner.Background,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 16,
                Children = { new TextBlock { Text = body, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, ok },
            },
        };
        ok.Click += (_, _) => dialog.Close();
        return dialog.ShowDialog(owner);
    }
}
