/*
 * Keeps one JSON object as the in-memory copy of the preferences file: the first read loads it,
 * and every later read and write goes through that same object. Each setter changes a key on the
 * cached object and then rewrites the whole file, so after a successful save the file mirrors the
 * cache. Paired fields such as cached ping results and config text are written together with a
 * single save. ClearAccountCaches drops the per-account keys in one pass while leaving UI settings
 * in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalmeRa.App.Models;

namespace ZalmeRa.App.Services;

/// <summary>
/// Persists app-level UI preferences to prefs.json in the user's application
/// data folder (~/.config/ZalmeRa/prefs.json on Linux).
///
/// Uses System.Text.Json.Nodes (JsonObject) instead of a typed POCO
/// schema so unknown keys from future versions are silently preserved and
/// corrupt files degrade gracefully to defaults.
/// </summary>
public static class AppPrefs
{
    public const string DefaultLanguage = "fa";

    /// <summary>The app's config folder, which also holds the session, the instance socket and xray's files.</summary>
    internal static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZalmeRa");

    private static readonly string PrefsPath = Path.Combine(Dir, "prefs.json");
    /// <summary>
    /// Guards loading and saving; Load and Save each take it on their own.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Null until the first Load; after that the file is never re-read, so edits made to it on disk
    /// during the session are not seen.
    /// </summary>
    private static JsonObject? _cache;

    // ─── Internal load / save ─────────────────────────────────────────────

    private static JsonObject Load()
    {
        lock (Lock)
        {
            if (_cache is not null) return _cache;
            try
            {
                if (File.Exists(PrefsPath))
                {
                    // A file holding JSON null yields an empty object; JSON that isn't an object
                    // throws inside AsObject and lands in the catch, just like a parse error.
                    _cache = JsonNode.Parse(File.ReadAllText(PrefsPath))?.AsObject() ?? new JsonObject();
                    return _cache;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("AppPrefs: corrupt prefs.json, starting fresh: " + ex.Message);
            }
            // Reached when the file is missing or unreadable; the empty object becomes the cache,
            // so the next Save replaces the bad file.
            _cache = new JsonObject();
            return _cache;
        }
    }

    private static void Save()
    {
        lock (Lock)
        {
            try
            {
                // Creates the folder on first save, since Load never does.
                Directory.CreateDirectory(Dir);
                File.WriteAllText(PrefsPath, _cache!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the value stays in the cache, and reads keep
                // returning it for the rest of the session.
                Logger.Error("AppPrefs: failed to save prefs.json", ex);
            }
        }
    }

    // ─── Typed getters / setters ──────────────────────────────────────────

    private static string? GetString(string key) => Load()[key]?.GetValue<string>();
    /// <summary>
    /// Assigning null stores a JSON null, which GetString reads back as null, the same as an absent
    /// key.
    /// </summary>
    private static void SetString(string key, string? value) { Load()[key] = value; Save(); }

    /// <summary>
    /// A missing key or stored JSON null gives the fallback; the bool, int and long setters never
    /// write null.
    /// </summary>
    private static bool GetBool(string key, bool fallback) => Load()[key]?.GetValue<bool>() ?? fallback;
    private static void SetBool(string key, bool value) { Load()[key] = value; Save(); }

    private static long? GetLong(string key) => Load()[key]?.GetValue<long>();
    private static void SetLong(string key, long value) { Load()[key] = value; Save(); }

    private static int GetInt(string key, int fallback) => Load()[key]?.GetValue<int>() ?? fallback;
    private static void SetInt(string key, int value) { Load()[key] = value; Save(); }

    // ─── Public properties ────────────────────────────────────────────────

    public static string Language
    {
        get => GetString("language") ?? DefaultLanguage;
        set => SetString("language", value);
    }

    public static string? LastSeenVersion
    {
        get => GetString("last_seen_version");
        set => SetString("last_seen_version", value);
    }

    public static ThemeMode Theme
    {
        // Any unknown or missing value reads as System, so only "light" and "dark" are told apart.
        get => GetString("theme_mode") switch
        {
            "light" => ThemeMode.Light,
            "dark"  => ThemeMode.Dark,
            _       => ThemeMode.System,
        };
        set => SetString("theme_mode", value switch
        {
            ThemeMode.Light => "light",
            ThemeMode.Dark  => "dark",
            _               => "system",
        });
    }

    public static TunnelMode Tunnel
    {
        // Everything other than "proxy", including no value at all, means Tun, which makes Tun the
        // default.
        get => GetString("tunnel_mode") == "proxy" ? TunnelMode.Proxy : TunnelMode.Tun;
        set => SetString("tunnel_mode", value == TunnelMode.Proxy ? "proxy" : "tun");
    }

    public static int ProxyPort
    {
        // Reads as 10809 until a port is stored; the value is not range-checked here.
        get => GetInt("proxy_port", 10809);
        set => SetInt("proxy_port", value);
    }

    public static bool KillSwitch
    {
        // Defaults to on when never set, unlike the other toggles except the connect sound.
        get => GetBool("kill_switch", true);
        set => SetBool("kill_switch", value);
    }

    public static bool AutoConnectOnBoot
    {
        get => GetBool("auto_connect_boot", false);
        set => SetBool("auto_connect_boot", value);
    }

    public static bool AppLockEnabled
    {
        get => GetBool("app_lock_enabled", false);
        set => SetBool("app_lock_enabled", value);
    }

    public static bool ConnectSoundEnabled
    {
        get => GetBool("connect_sound_enabled", true);
        set => SetBool("connect_sound_enabled", value);
    }

    public static string? LastSubUrl
    {
        get => GetString("last_sub_url");
        set => SetString("last_sub_url", value);
    }

    public static string? LastPreferredTag
    {
        get => GetString("last_preferred_tag");
        set => SetString("last_preferred_tag", value);
    }

    public static string ServerNameStyle
    {
        get => GetString("server_name_style") ?? "numbered";
        set => SetString("server_name_style", value);
    }

    public static (string? Json, long? Time, string? SubUrl) GetLastPingResults() =>
        (GetString("last_ping_results"),
         GetLong("last_ping_time"),
         GetString("last_ping_sub_url"));

    /// <summary>
    /// Writes the JSON, the current UTC time in Unix milliseconds and the subscription URL under
    /// one save, so GetLastPingResults returns a matching triple.
    /// </summary>
    public static void SaveLastPingResults(string json, string subUrl)
    {
        var obj = Load();
        obj["last_ping_results"] = json;
        obj["last_ping_time"]    = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        obj["last_ping_sub_url"] = subUrl;
        Save();
    }

    public static (string? Text, long? Time, string? SubUrl) GetLastConfigText() =>
        (GetString("last_config_text"),
         GetLong("last_config_time"),
         GetString("last_config_sub_url"));

    /// <summary>
    /// Same pattern as SaveLastPingResults, for the last fetched config text.
    /// </summary>
    public static void SaveLastConfigText(string text, string subUrl)
    {
        var obj = Load();
        obj["last_config_text"]   = text;
        obj["last_config_time"]   = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        obj["last_config_sub_url"] = subUrl;
        Save();
    }

    public static string? LastAccountJson
    {
        get => GetString("last_account_json");
        set => SetString("last_account_json", value);
    }

    public static string? LastUsageJson
    {
        get => GetString("last_usage_json");
        set => SetString("last_usage_json", value);
    }

    public static HashSet<string> PinnedCountries
    {
        // Builds a fresh set on each read, so changes to the returned set persist only when it is
        // assigned back; a missing key yields an empty set.
        get => Load()["pinned_countries"]?.AsArray()
                 .Select(n => n!.GetValue<string>())
                 .ToHashSet()
            ?? Enumerable.Empty<string>().ToHashSet();
        set
        {
            // Replaces the whole array; an empty set stores an empty array rather than removing
            // the key.
            Load()["pinned_countries"] = new JsonArray(
                   value.Select(v => (JsonNode?)v).ToArray());
            Save();
        }
    }

    public static void TogglePinnedCountry(string countryCode)
    {
        var set = PinnedCountries;
        // Add fails when the code is already pinned, so the code is removed instead: toggling "DE"
        // on {"DE"} saves an empty set, and toggling it again saves {"DE"}.
        if (!set.Add(countryCode)) set.Remove(countryCode);
        PinnedCountries = set;
    }

    public static void ClearAccountCaches()
    {
        var obj = Load();
        // Only per-account caches are removed; language, theme, tunnel mode, port, toggles, pinned
        // countries, server name style and last seen version survive. Keys that are absent are
        // skipped without error.
        foreach (var key in new[]
        {
            "last_account_json", "last_usage_json",
            "last_config_text", "last_config_time", "last_config_sub_url",
            "last_ping_results", "last_ping_time", "last_ping_sub_url",
            "last_sub_url", "last_preferred_tag",
        })
            obj.Remove(key);
        Save();
    }
}
