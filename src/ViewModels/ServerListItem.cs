using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalmeRa.App.Models;
using ZalmeRa.App.Services;

namespace ZalmeRa.App.ViewModels;

/// <summary>One row in the server-list panel — an immutable <see cref="ServerEntry"/> enriched with the ping-result overlay.</summary>
public partial class ServerListItem : ObservableObject
{
    private int _occurrenceInCountry;   // key to regenerate DisplayName when the name style changes

    public ServerEntry Entry { get; }
    public bool IsSos { get; }
    public string Country { get; }
    public string CountrySortKey { get; }
    public Bitmap? FlagImage { get; }
    public bool HasFlag => FlagImage is not null;     // for XAML (no Bitmap==null equality in AXAML)
    public bool HasNoFlag => FlagImage is null;

    // The friendly display line — regenerated from the current name style.
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _pingText = "—";                    // set by ApplyPing
    [ObservableProperty] private long _pingDelayMs = -1;                    // -1 = unknown
    [ObservableProperty] private long _pingSortValue = long.MaxValue;       // ping ms, or MaxValue if unknown/unreachable — keeps failures at the bottom
    [ObservableProperty] private bool _isReachable;                         // grey the row out if the ping failed
    [ObservableProperty] private bool _isConnected;                         // true for the server you're connected to
    [ObservableProperty] private bool _isSelected;

    /// <summary>The position of this server within its country's list ("DE Server 4") — regenerate <see cref="DisplayName"/> if the user switches the naming style.</summary>
    public void SetOccurrenceInCountry(int occurrence)
    {
        _occurrenceInCountry = occurrence;
        // Passes no ping, so ping-showing styles drop the figure until the next ApplyPing.
        RecomputeDisplayName(null);
    }

    /// <summary>(Re)build the friendly line from (occurrence, ping, provider, name style) and raise the change events.</summary>
    private void RecomputeDisplayName(long? pingMs)
        => DisplayName = CountryUtils.ServerLabel(AppPrefs.ServerNameStyle, _occurrenceInCountry,
            CountryUtils.ProtocolLabel(Entry.Protocol), pingMs);

    public ServerListItem(ServerEntry entry)
    {
        Entry = entry;
        // Any raw name containing "SOS", in any case, goes to the SOS group even if it also
        // carries a country code.
        IsSos = entry.RawName.Contains("SOS", StringComparison.OrdinalIgnoreCase);
        if (IsSos)
        {
            Country = "SOS";
            // The "0_" and "1_" prefixes sort the SOS group ahead of every country group.
            CountrySortKey = "0_SOS";
            FlagImage = null;
            // SOS rows skip country extraction and flag lookup entirely.
            return;
        }

        var code = CountryUtils.ExtractCountry(entry.RawName);
        // Servers with no recognised country all share the localized "other servers" group and get
        // no flag.
        Country = code?.Name ?? Loc.Get("Home_OtherServers");
        CountrySortKey = "1_" + Country;
        FlagImage = code is null ? null : FlagCache.Get(code.Value.Code);
    }

    public void ApplyPing(PingResult result)
    {
        IsReachable = result.Success;
        // A failed ping resets the delay to -1, so an earlier successful value does not survive.
        PingDelayMs = result.Success ? result.DelayMs : -1;
        PingSortValue = result.Success ? result.DelayMs : long.MaxValue;
        PingText = result.Success ? $"{result.DelayMs} ms" : Loc.Get("Home_Server_Unreachable");
        // Ping landed — (re)build the friendly line now so "provider · Nms" styles show the ping.
        RecomputeDisplayName(result.Success ? result.DelayMs : null);
    }
}
