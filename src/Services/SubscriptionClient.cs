/*
 * Fetches a subscription URL in two separate GET requests. One reads usage counters from a
 * response header. The other decodes the Base64 body into share-link text, which
 * ExtractBlockedStatus then scans for admin notices. Both fetch methods log a warning and return
 * null on any exception and on a non-success status code. They share one static HttpClient with a
 * 20-second timeout.
 */
using System.Net.Http;
using ZalmeRa.App.Models;

namespace ZalmeRa.App.Services;

/// <summary>
/// Client-side subscription fetch: the "subscription-userinfo" response header
/// (upload/download/total/expire), Base64 body decoding with padding tolerance,
/// and expiry decoded as a plain number.
/// </summary>
public static class SubscriptionClient
{
    /// <summary>
    /// Shared by both fetch methods; a timeout surfaces as an exception, which the callers turn
    /// into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<UsageInfo?> FetchUsageAsync(string subUrl)
    {
        try
        {
            using var resp = await Http.GetAsync(subUrl);
            if (!resp.IsSuccessStatusCode) return null;
            // A missing header becomes "", which yields an empty map and so a UsageInfo of all
            // zeros rather than null.
            var info = resp.Headers.TryGetValues("subscription-userinfo", out var values)
                ? values.FirstOrDefault() ?? "" : "";
            // For "upload=10; download=20; total=100" this gives three entries. A value that isn't
            // a number maps to 0, and a pair containing a second '=' is dropped. A repeated key
            // makes ToDictionary throw, which the catch turns into null.
            var map = info.Split(';')
                .Select(p => p.Trim().Split('='))
                .Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0].Trim(), kv => long.TryParse(kv[1].Trim(), out var n) ? n : 0L);
            // Keys absent from the header default to 0.
            return new UsageInfo(
                map.GetValueOrDefault("upload"),
                map.GetValueOrDefault("download"),
                map.GetValueOrDefault("total"),
                map.GetValueOrDefault("expire"));
        }
        catch (Exception e)
        {
            Logger.Warn("FetchUsageAsync failed: " + e.Message);
            return null;
        }
    }

    public static async Task<string?> FetchConfigLinksAsync(string subUrl)
    {
        try
        {
            using var resp = await Http.GetAsync(subUrl);
            if (!resp.IsSuccessStatusCode) return null;
            // Whitespace is stripped before padding because PadBase64 counts every character
            // toward the length.
            var body = (await resp.Content.ReadAsStringAsync())
                .Replace(" ", "").Replace("\n", "").Replace("\r", "").Replace("\t", "");
            // Text that still isn't valid Base64 throws FormatException, which returns null.
            var decoded = Convert.FromBase64String(PadBase64(body));
            return System.Text.Encoding.UTF8.GetString(decoded);
        }
        catch (Exception e)
        {
            Logger.Warn("FetchConfigLinksAsync failed: " + e.Message);
            return null;
        }
    }

    internal static string PadBase64(string s)
    {
        // For example, a length of 10 gives mod 2, so "==" is appended to reach 12.
        int mod = s.Length % 4;
        return mod == 0 ? s : s + new string('=', 4 - mod);
    }

    /// <summary>
    /// Any link aimed at the 0.0.0.0:1 placeholder carries an admin
    /// blocked/maintenance message in its fragment. Returns null when there are none.
    /// </summary>
    public static BlockedStatus? ExtractBlockedStatus(string shareLinksText)
    {
        // Lines are split on '\n' only; Trim removes any trailing '\r'.
        var messages = shareLinksText.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Contains("@0.0.0.0:1"))
            .Select(line =>
            {
                // Only the text after the first '#' is percent-decoded. Lines without '#' give "",
                // which the next filter drops along with messages that are themselves links.
                int hash = line.IndexOf('#');
                return hash >= 0 ? Uri.UnescapeDataString(line[(hash + 1)..]) : "";
            })
            .Where(m => !string.IsNullOrWhiteSpace(m)
                        && !m.Contains("t.me/", StringComparison.OrdinalIgnoreCase)
                        && !m.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Returns null when no message survives the filters.
        if (messages.Count == 0) return null;
        // Messages are joined in input order. IsDisabled is true if any one of them contains the
        // fixed marker string.
        return new BlockedStatus(string.Join("\n", messages), messages.Any(m => m.Contains("غیرفعال")));
    }
}
