using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalmeRa.App.Models;
using ZalmeRa.App.Services;

namespace ZalmeRa.App.ViewModels;

/// <summary>
/// One row of server list state: the raw VPN Gate entry plus everything the UI binds to.
/// <see cref="PingText"/>, <see cref="PingDelayMs"/> and reachability update as ping results arrive.
/// </summary>
public partial class ServerListItem : ObservableObject
{
    private int _occurrenceInCountry;

    public ServerEntry Entry { get; }
    public bool IsSos { get; }

    /// <summary>
    /// Country name used for grouping/headers; the synthetic SOS group gets the fixed literal "SOS".
    /// </summary>
    public string Country { get; }

    /// <summary>
    /// Key used for ordering the country groups: SOS sorts first, everything else by its country name.
    /// </summary>
    public string CountrySortKey { get; }

    /// <summary>pack:// URI for the country flag (XAML resource), or null when unknown.</summary>
    public string? FlagImageUri { get; }

    [ObservableProperty]
    private string _displayName = "";

    [ObservableProperty]
    private string _pingText = "—";

    [ObservableProperty]
    private long _pingDelayMs = -1;

    /// <summary>Sort key for the "Speed" ordering mode: successful pings ascending, everything else last.</summary>
    [ObservableProperty]
    private long _pingSortValue = long.MaxValue;

    [ObservableProperty]
    private bool _isReachable;

    [ObservableProperty]
    private bool _isConnected;

    public ServerListItem(ServerEntry entry)
    {
        Entry = entry;
        // Any raw name containing "SOS" in any letter case goes into the SOS group, whatever
        // country it names.
        IsSos = entry.RawName.Contains("SOS", StringComparison.OrdinalIgnoreCase);
        if (IsSos)
        {
            Country = "SOS";
            // The "0_" and "1_" prefixes make SOS sort before every country under ordinal or
            // culture string ordering, because the digit comes first.
            CountrySortKey = "0_SOS";
            FlagImageUri = null;
        }
        else
        {
            var extracted = CountryUtils.ExtractCountry(entry.RawName);
            // Servers with no recognisable country share one localized "other" group, and the sort
            // key uses that same text.
            var baseName = extracted?.Name ?? Loc.Get("Home_OtherServers");
            Country = baseName;
            CountrySortKey = "1_" + baseName;
            // The flag file name is the lower-cased country code, so a code of "JP" resolves to
            // the resource flags/jp.png.
            FlagImageUri = extracted is { } hit ? "pack://application:,,,/Resources/Flags/" + hit.Code.ToLowerInvariant() + ".png" : null;
        }
    }

    /// <summary>
    /// Sets this server's 1-based index among its country peers and rebuilds <see cref="DisplayName"/>.
    /// </summary>
    public void SetOccurrenceInCountry(int occurrence)
    {
        _occurrenceInCountry = occurrence;
        // The name is rebuilt with no ping, so reindexing drops any ping already shown until the
        // next ApplyPing.
        RecomputeDisplayName(null);
    }

    /// <summary>
    /// Rebuilds <see cref="DisplayName"/> from the server-name-style preference, <see cref="_occurrenceInCountry"/>
    /// and the given ping.
    /// </summary>
    private void RecomputeDisplayName(long? pingMs)
    {
        DisplayName = CountryUtils.ServerLabel(AppPrefs.ServerNameStyle, _occurrenceInCountry, CountryUtils.ProtocolLabel(Entry.Protocol), pingMs);
    }

    public void ApplyPing(PingResult result)
    {
        IsReachable = result.Success;
        // Failure is recorded as -1 for display and long.MaxValue for sorting, so unreachable
        // servers sort after every measured delay.
        PingDelayMs = result.Success ? result.DelayMs : -1;
        PingSortValue = result.Success ? result.DelayMs : long.MaxValue;
        PingText = result.Success ? $"{result.DelayMs} ms" : Loc.Get("Home_Server_Unreachable");
        // The label carries the ping only on success; a failed ping rebuilds it without one.
        RecomputeDisplayName(result.Success ? result.DelayMs : null);
    }
}
