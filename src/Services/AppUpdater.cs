using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
namespace ZalmeRa.App.Services;
public static class AppUpdater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Downloads the package at <paramref name="downloadUrl"/> to a temp file and
    /// launches pkexec running the installer matching its extension (runtime-
    /// detected: apt-get/dpkg for .deb, dnf/zypper/rpm for .rpm).
    /// Returns false when there's nothing to install the file with, or when the
    /// download or launch fails, so callers can fall back to opening the URL in
    /// a browser instead.
    /// </summary>
    public static async Task<bool> DownloadAndLaunchInstallerAsync(string downloadUrl)
    {
        // The extension comes from the URL path, lowercased, with the query ignored:
        // ".../ZalmeRa-1.2.DEB?x=1" gives "zalmera-1.2.deb". Any other extension leaves installer
        // null.
        var fileName = Path.GetFileName(new Uri(downloadUrl).AbsolutePath).ToLowerInvariant();
        string[]? installer = null;
        if (fileName.EndsWith(".deb"))
        {
            // apt-get install on a file path pulls in dependencies, and dpkg -i does not, so
            // apt-get is preferred.
            installer = HasTool("apt-get") ? new[] { "apt-get", "install", "-y" } : new[] { "dpkg", "-i" };
        }
        else if (fileName.EndsWith(".rpm"))
        {
            installer = HasTool("dnf") ? new[] { "dnf", "install", "-y" }
                      : HasTool("zypper") ? new[] { "zypper", "--non-interactive", "install", "--allow-unsigned-rpm" }
                      : new[] { "rpm", "-U" };
        }
        // Both checks run before downloading, so nothing is fetched when it could not be
        // installed.
        if (installer is null || !HasTool("pkexec")) return false;

        // A fresh directory per run keeps the original file name, which the installer needs for
        // its extension, without colliding with earlier downloads.
        var tempDir = Path.Combine(Path.GetTempPath(), $"zalmera-update-{Guid.NewGuid():N}");
        var tempPath = Path.Combine(tempDir, fileName);
        try
        {
            Directory.CreateDirectory(tempDir);
            // Both streams are disposed when this try block ends, so the file is complete before
            // the installer starts.
            await using var response = await Http.GetStreamAsync(downloadUrl);
            await using var file = File.Create(tempPath);
            await response.CopyToAsync(file);
        }
        catch (Exception ex)
        {
            Logger.Error("AppUpdater: download failed", ex);
            return false;
        }

        try
        {
            // Individual args (not a single quoted -c string) so tempPath stays as
            // one verbatim argv element even if it contains spaces.
            var psi = new ProcessStartInfo("pkexec") { UseShellExecute = false };
            foreach (var part in installer) psi.ArgumentList.Add(part);
            psi.ArgumentList.Add(tempPath);
            // True means only that pkexec started. It does not wait for authentication or the
            // install result.
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("AppUpdater: failed to launch installer", ex);
            return false;
        }
    }

    /// <summary>
    /// Checks only that a file of that name exists in a PATH directory. A standard list is used
    /// when PATH is unset.
    /// </summary>
    private static bool HasTool(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin:/usr/sbin:/sbin")
            .Split(':')
            .Any(dir => File.Exists(Path.Combine(dir, name)));
}
