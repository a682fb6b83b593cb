/*
 * Turns launch-at-login on or off by creating or deleting a desktop entry in the autostart folder
 * under the user's application data directory; whether that file exists is the only enabled state.
 */
using System;
using System.IO;
namespace ZalmeRa.App.Services;
public static class AutoStartService
{
    private static string EntryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "autostart", "zalmera.desktop");

    public static bool IsEnabled() => File.Exists(EntryPath);

    public static void SetEnabled(bool enabled)
    {
        try
        {
            if (!enabled)
            {
                if (File.Exists(EntryPath)) File.Delete(EntryPath);
                return;
            }

            // Falls back to a fixed install path when the running executable's path is unknown;
            // the path is quoted in Exec so spaces survive.
            var exePath = Environment.ProcessPath ?? "/usr/bin/zalmera";
            Directory.CreateDirectory(Path.GetDirectoryName(EntryPath)!);
            File.WriteAllText(EntryPath,
                $"[Desktop Entry]\n" +
                $"Type=Application\n" +
                $"Name=ZalmeRa\n" +
                $"Comment=ZalmeRa VPN\n" +
                $"Exec=\"{exePath}\" --minimized\n" +
                $"Icon=zalmera\n" +
                $"Terminal=false\n" +
                $"X-GNOME-Autostart-enabled=true\n");
        }
        catch (Exception ex)
        {
            // Failures are only logged, so IsEnabled reports whether the file really exists, not
            // the value last requested.
            Logger.Warn($"AutoStartService.SetEnabled({enabled}): {ex.Message}");
        }
    }
}
