using System.Diagnostics;

namespace ZalmeRa.App.Services;

/// <summary>
/// Desktop notifications through notify-send and event sounds through canberra-gtk-play; best
/// effort, like SystemProxy's tools.
/// </summary>
public static class NotificationService
{
    public static void Show(string title, string body) =>
        Run("notify-send", "--app-name=ZalmeRa", title, body);

    /// <summary>Plays a freedesktop event sound, such as "complete".</summary>
    public static void PlaySound(string soundId) => Run("canberra-gtk-play", "-i", soundId);

    private static void Run(string exe, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
        }
        catch (Exception ex)
        {
            Logger.Warn($"NotificationService: {exe}: {ex.Message}");
        }
    }
}
