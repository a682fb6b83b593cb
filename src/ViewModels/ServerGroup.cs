using Avalonia.Media.Imaging;

namespace ZalmeRa.App.ViewModels;

/// <summary>A country's header row; its <see cref="Items"/> are the indented server rows shown underneath it.</summary>
public record ServerGroup(string Name, Bitmap? Flag, bool IsSos, List<ServerListItem> Items)
{
    public bool HasFlag => Flag is not null;
    /// <summary>
    /// ShowEmoji is always the inverse of HasFlag, so a group shows exactly one of flag or emoji.
    /// </summary>
    public bool ShowEmoji => Flag is null;
    // Shown instead of a flag: 🌐 = no flag, 🆘 = SOS. Never a flag.
    public string Emoji => IsSos ? "🆘" : "🌐";
}
