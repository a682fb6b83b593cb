/*
 * Finds the device's public IPv4 address and city by querying several public endpoints at once and
 * taking the first usable answer. Each race starts all requests together under one deadline and
 * awaits them in completion order. It cancels the rest once one returns non-blank text, while
 * failed requests just drop out. The IP lookup runs a second race after a short pause if the first
 * finds nothing.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
namespace ZalmeRa.App.Services;
public static class ConnectionInfoService
{
    private static readonly string[] IpCheckUrls =
    [
        "https://api4.ipify.org",
        "https://ipv4.icanhazip.com",
        "https://ipv4.seeip.org",
        "https://v4.ident.me",
    ];

    private static readonly string[] GeoUrls =
    [
        "https://ipwho.is/",
        "https://ipapi.co/json/",
    ];

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    public static async Task<string?> FetchPublicIpAsync()
    {
        var ip = await RaceIpCheckUrlsAsync();
        if (ip is not null) return ip;

        // A second race follows a 1.5 second pause; null comes back only if both races find
        // nothing.
        await Task.Delay(1500);
        return await RaceIpCheckUrlsAsync();
    }

    private static async Task<string?> RaceIpCheckUrlsAsync()
    {
        // The 5 second race deadline is shorter than the client's 6 second timeout, so
        // cancellation ends slow requests first.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var tasks = IpCheckUrls.Select(url => TryGetTrimmedAsync(url, cts.Token)).ToList();
        while (tasks.Count > 0)
        {
            // Tasks never fault because TryGetTrimmedAsync catches everything, so awaiting the
            // finished one just yields its string or null.
            var done = await Task.WhenAny(tasks);
            tasks.Remove(done);
            var result = await done;
            if (!string.IsNullOrWhiteSpace(result))
            {
                cts.Cancel();
                return result;
            }
        }
        return null;
    }

    public static async Task<string?> FetchCityAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        var tasks = GeoUrls.Select(url => TryGetCityAsync(url, cts.Token)).ToList();
        while (tasks.Count > 0)
        {
            var done = await Task.WhenAny(tasks);
            tasks.Remove(done);
            var result = await done;
            if (!string.IsNullOrWhiteSpace(result))
            {
                cts.Cancel();
                return result;
            }
        }
        return null;
    }

    private static async Task<string?> TryGetTrimmedAsync(string url, CancellationToken ct)
    {
        try
        {
            var text = await Http.GetStringAsync(url, ct);
            // Trimmed so surrounding whitespace or a trailing newline is not taken as part of the
            // address.
            return text.Trim();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn($"ConnectionInfoService IP check {url} failed: {ex.Message}");
            return null;
        }
        catch
        {
            // Cancellation, from the race deadline or a faster winner, is expected and not logged.
            return null;
        }
    }

    private static async Task<string?> TryGetCityAsync(string url, CancellationToken ct)
    {
        try
        {
            var text = await Http.GetStringAsync(url, ct);
            // Only the top-level city field is read; a blank or missing city returns null so the
            // race waits for the other endpoint.
            var node = JsonNode.Parse(text)?["city"];
            var value = node?.GetValue<string>();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn($"ConnectionInfoService geo check {url} failed: {ex.Message}");
            return null;
        }
        catch
        {
            return null;
        }
    }
}
