using System.Diagnostics;

namespace ZalmeRa.App.Services;

/// <summary>Desktop notifications through notify-send; best effort, like SystemProxy's tools.</summary>
public static class NotificationService
{
    public static void Show(string title, string body)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("notify-send")
            {
                ArgumentList = { "--app-name=ZalmeRa", title, body },
                UseShellExecute = false,
            });
        }
        catch (Exception ex)
        {
            Logger.Warn("NotificationService: " + ex.Message);
        }
    }
}
