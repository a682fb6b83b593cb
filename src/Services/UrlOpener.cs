using System.Diagnostics;

namespace ZalmeRa.App.Services;

public static class UrlOpener
{
    /// <summary>Opens a URL in the default browser (xdg-open).</summary>
    public static void Open(string url)
    {
        try
        {
            // Passed as a single ArgumentList entry, never through a shell.
            Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { url }, UseShellExecute = false });
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the caller is never told.
            Logger.Warn($"UrlOpener: couldn't open {url}: {ex.Message}");
        }
    }
}
