/*
 * Enable writes the GNOME proxy keys through gsettings. It then sets the KDE kioslaverc proxy keys
 * through the first kwriteconfig tool found on PATH and signals KIO to reload them. Disable only
 * switches the GNOME mode to none and the KDE ProxyType to 0. Every external command goes through
 * Run, which swallows start failures and waits at most three seconds per command.
 */
using System.Diagnostics;

namespace ZalmeRa.App.Services;

/// <summary>
/// Points Linux desktop proxy settings at the local HTTP inbound — GNOME
/// gsettings (org.gnome.system.proxy) and KDE's kwriteconfig6/kwriteconfig5.
/// Best-effort; a no-op for environments that read neither.
/// </summary>
public static class SystemProxy
{
    public static void Enable(string host, int port)
    {
        // Manual mode makes GNOME read the per-scheme host and port keys written next.
        Gsettings("set", "org.gnome.system.proxy", "mode", "manual");
        foreach (var scheme in new[] { "http", "https" })
        {
            Gsettings("set", $"org.gnome.system.proxy.{scheme}", "host", host);
            Gsettings("set", $"org.gnome.system.proxy.{scheme}", "port", port.ToString());
        }
        // GVariant string-array syntax; loopback and private ranges bypass the proxy.
        Gsettings("set", "org.gnome.system.proxy", "ignore-hosts",
            "['localhost', '127.0.0.0/8', '::1', '10.0.0.0/8', '172.16.0.0/12', '192.168.0.0/16']");

        Kde(1, $"http://{host}:{port}");
    }

    public static void Disable()
    {
        // Host, port and ignore-hosts keys are left in place; only the mode changes.
        Gsettings("set", "org.gnome.system.proxy", "mode", "none");
        Kde(0, "");
    }

    private static void Gsettings(params string[] args) => Run("gsettings", args);

    private static void Kde(int proxyType, string url)
    {
        // Only the first tool found is used, because of the break. If neither exists, nothing is
        // written and no reload signal is sent.
        foreach (var tool in new[] { "kwriteconfig6", "kwriteconfig5" })
        {
            if (!ToolExists(tool)) continue;
            Run(tool, "--file", "kioslaverc", "--group", "Proxy Settings",
                "--key", "ProxyType", proxyType.ToString());
            if (proxyType == 1)
            {
                Run(tool, "--file", "kioslaverc", "--group", "Proxy Settings", "--key", "httpProxy", url);
                Run(tool, "--file", "kioslaverc", "--group", "Proxy Settings", "--key", "httpsProxy", url);
            }
            // Asks running KIO clients to reread kioslaverc so the change applies without
            // restarting them.
            Run("dbus-send", "--type=signal", "/KIO/Scheduler",
                "org.kde.KIO.Scheduler.reparseSlaveConfiguration", "string:");
            break;
        }
    }

    /// <summary>
    /// With PATH unset, the single empty entry makes File.Exists test the bare name against the
    /// current directory.
    /// </summary>
    private static bool ToolExists(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(':')
            .Any(d => File.Exists(Path.Combine(d, name)));

    private static void Run(string exe, params string[] args)
    {
        try
        {
            // ArgumentList passes each value as one argument with no shell parsing, so the quoted
            // ignore-hosts list stays intact.
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in args)
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // A process still running after 3000 ms is left running; Process.Start may return
            // null.
            p?.WaitForExit(3000);
        }
        catch
        {
            // Tool missing/not configurable — best-effort.
        }
    }
}
