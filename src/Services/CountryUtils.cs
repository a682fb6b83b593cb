using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalmeRa.App.Services;

/// <summary>Country, protocol and display-name helpers for the server list.</summary>
public static partial class CountryUtils
{
    /// <summary>
    /// The country a server name points at: a flag emoji (two regional-indicator letters) or a
    /// two-letter country code standing alone. Null when the name has neither.
    /// </summary>
    public static (string Code, string Name)? ExtractCountry(string rawName)
    {
        var runes = rawName.EnumerateRunes().ToList();
        for (var i = 0; i + 1 < runes.Count; i++)
        {
            if (IsRegionalIndicator(runes[i]) && IsRegionalIndicator(runes[i + 1])
                && Lookup($"{Letter(runes[i])}{Letter(runes[i + 1])}") is { } fromFlag)
                return fromFlag;
        }
        foreach (Match m in StandaloneCode().Matches(rawName))
        {
            if (Lookup(m.Value) is { } fromCode) return fromCode;
        }
        return null;
    }

    public static string ProtocolLabel(string protocol) => protocol switch
    {
        "vless" => "VLESS",
        "vmess" => "VMess",
        "trojan" => "Trojan",
        "shadowsocks" => "Shadowsocks",
        _ => protocol.ToUpperInvariant(),
    };

    /// <summary>
    /// "numbered" (and any unknown style) gives the localized "Server N"; "provider" names the
    /// protocol, with the ping once one is known.
    /// </summary>
    public static string ServerLabel(string style, int occurrence, string protocolLabel, long? pingMs) => style switch
    {
        "provider" => pingMs is { } ms ? $"{protocolLabel} · {ms} ms" : protocolLabel,
        _ => Loc.Format("Home_ServerNumbered", occurrence),
    };

    private static bool IsRegionalIndicator(Rune r) => r.Value is >= 0x1F1E6 and <= 0x1F1FF;

    private static char Letter(Rune r) => (char)('A' + r.Value - 0x1F1E6);

    private static (string Code, string Name)? Lookup(string code)
    {
        try
        {
            var region = new RegionInfo(code);
            // RegionInfo also takes culture names; only a real two-letter region counts.
            return region.TwoLetterISORegionName == code ? (code, region.EnglishName) : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    [GeneratedRegex(@"(?<![A-Za-z])[A-Z]{2}(?![A-Za-z])")]
    private static partial Regex StandaloneCode();
}
