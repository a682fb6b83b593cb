using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ZalmeRa.App.ViewModels;

/// <summary>Lazy in-process cache of country-flag images (<c>Resources/Flags/&lt;iso2&gt;.png</c>, embedded as a compile-time asset group). A missing asset loads as <c>null</c> (cached too) → the row then shows the neutral 🌐 emoji instead of a flag.</summary>
public static class FlagCache
{
    private static readonly Dictionary<string, Bitmap?> Cache = new();

    public static Bitmap? Get(string code)
    {
        // Lowercasing makes "DE" and "de" share one cache entry and one lowercase asset path.
        code = code.ToLowerInvariant();
        if (Cache.TryGetValue(code, out var bitmap)) return bitmap;
        Bitmap? bmp = null;
        try
        {
            var uri = new Uri($"avares://zalmera/Resources/Flags/{code}.png");
            if (AssetLoader.Exists(uri)) bmp = new Bitmap(AssetLoader.Open(uri));
        }
        catch { /* treat any load failure as "no flag" */ }
        // Null is cached too, so a missing or unloadable flag is probed only once per code.
        Cache[code] = bmp;
        return bmp;
    }
}
