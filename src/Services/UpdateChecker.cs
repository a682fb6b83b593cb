using ZalmeRa.App.Models;

namespace ZalmeRa.App.Services;

public static class UpdateChecker
{
    /// <summary>Bump with the Avalonia app on each released build.</summary>
    public const int ThisBuildVersionCode = 3;

    /// <summary>Returns the version info when a newer build is available.</summary>
    public static async Task<AppVersionInfo?> CheckAsync()
    {
        var info = await ApiClient.GetAppVersionAsync();
        // An equal or lower code, or a missing download link, means no update. For example, server
        // code 4 against build 3 returns the info.
        if (info == null || info.VersionCode <= ThisBuildVersionCode
            || string.IsNullOrEmpty(info.DownloadUrl))
            return null;
        return info;
    }
}
