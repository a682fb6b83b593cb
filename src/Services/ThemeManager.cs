/*
 * Applies the saved theme variant and language to the running Avalonia application. The active
 * strings dictionary is kept in a static field so that each language switch can remove the
 * previous one before adding the new one. FlowDirection and its event let views mirror their
 * layout for the chosen language. Both apply methods do nothing while Application.Current is null.
 */
using Avalonia;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;

namespace ZalmeRa.App.Services;

public static class ThemeManager
{
    private static readonly Uri FaUri = new("avares://zalmera/Resources/Strings.fa.axaml");
    private static readonly Uri EnUri = new("avares://zalmera/Resources/Strings.en.axaml");
    /// <summary>
    /// Null until the first ApplyLanguage call; only the dictionary added here is ever removed.
    /// </summary>
    private static ResourceInclude? _currentStrings;

    /// <summary>Defaults to RTL; set to LTR for English when the saved language is applied.</summary>
    public static FlowDirection FlowDirection { get; private set; } = FlowDirection.RightToLeft;

    public static event Action<FlowDirection>? FlowDirectionChanged;

    /// <summary>Applies the saved theme and language (call once at startup).</summary>
    public static void Apply()
    {
        ApplyTheme(AppPrefs.Theme);
        ApplyLanguage(AppPrefs.Language);
    }

    public static void ApplyTheme(ThemeMode mode)
    {
        if (Application.Current is not { } app) return;
        // Any other mode maps to Default, which follows the platform setting.
        app.RequestedThemeVariant = mode switch
        {
            ThemeMode.Light => ThemeVariant.Light,
            ThemeMode.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }

    /// <summary>Swaps the merged string dictionary; DynamicResource bindings update live.</summary>
    public static void ApplyLanguage(string lang)
    {
        if (Application.Current is not { } app) return;
        var merged = app.Resources.MergedDictionaries;

        if (_currentStrings != null)
            merged.Remove(_currentStrings);

        // Any value other than "en", including an empty string, selects the fa dictionary and
        // right-to-left layout.
        var uri = lang == "en" ? EnUri : FaUri;
        _currentStrings = new ResourceInclude(uri) { Source = uri };
        merged.Add(_currentStrings);

        FlowDirection = lang == "en" ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        // Raised on every call, even when the direction did not change.
        FlowDirectionChanged?.Invoke(FlowDirection);
    }
}
