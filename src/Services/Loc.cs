using Avalonia;

namespace ZalmeRa.App.Services;

/// <summary>
/// Looks strings up in the Strings dictionary that ThemeManager merged into the application's
/// resources; a missing key comes back as the key itself.
/// </summary>
public static class Loc
{
    public static string Get(string key) =>
        Application.Current?.TryGetResource(key, null, out var value) == true && value is string s
            ? s
            : key;

    public static string Format(string key, params object?[] args) => string.Format(Get(key), args);
}
