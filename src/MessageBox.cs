using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ZalmeRa.App;

/// <summary>A small modal window with a text and an OK button.</summary>
public static class MessageBox
{
    public static async Task ShowAsync(Window owner, string title, string body)
    {
        // A dialog needs a shown owner, so wait for it (a start in the tray shows it when the user
        // opens it). Looked at again after the show, which a start in the tray follows with a hide.
        while (!owner.IsVisible)
        {
            var shown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
            {
                if (e.Property == Visual.IsVisibleProperty && owner.IsVisible) shown.TrySetResult();
            }
            owner.PropertyChanged += OnChanged;
            await shown.Task;
            owner.PropertyChanged -= OnChanged;
        }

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
        await dialog.ShowDialog(owner);
    }
}
