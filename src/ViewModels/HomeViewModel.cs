/*
 * Drives the home screen: it fills account, usage and server data from cached preferences, then
 * refreshes them from the API and subscription endpoints, and drives the shared tunnel from the
 * selected server. LoadAsync runs these steps in order: cache, network refresh, then either cached
 * or fresh pings. That order matters because pinging needs the server list and the subscription
 * URL that the earlier steps set. Tunnel state changes come in through an event, are posted onto
 * the UI thread and land in State. OnStateChanged then starts or stops the duration, account-check
 * and speed timers and invalidates stale IP and city lookups with a generation counter. The
 * handler stays subscribed to the singleton tunnel until DetachFromTunnel is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalmeRa.App.Models;
using ZalmeRa.App.Services;

namespace ZalmeRa.App.ViewModels;

public partial class HomeViewModel : ObservableObject
{
    private readonly string _token;
    /// <summary>
    /// Process-wide singleton, so its state and current server can outlive this view model.
    /// </summary>
    private readonly TunnelService _tunnel = TunnelService.Instance;
    /// <summary>
    /// Kept in a field so DetachFromTunnel can remove this exact delegate instance; a newly written
    /// lambda would not match and would not unsubscribe.
    /// </summary>
    private readonly Action<ConnectionState> _onTunnelStateChanged;
    private string? _subUrl;

    public HomeViewModel(string token)
    {
        _token = token;
        // The three timers are only created here; OnStateChanged starts and stops them.
        _speedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _speedTimer.Tick += (_, _) => PollSpeed();
        _durationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The elapsed time is recomputed from _connectedSinceUtc on every tick instead of being
        // counted up, so a delayed or skipped tick does not make the clock drift.
        _durationTimer.Tick += (_, _) => ConnectedDurationText = FormatDuration(DateTime.UtcNow - _connectedSinceUtc);
        _accountCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // The returned task is not awaited, so the tick handler returns before the network check
        // finishes.
        _accountCheckTimer.Tick += (_, _) => CheckAccountStatusAsync();
        // Posting to the UI thread means State, and everything OnStateChanged updates, is always
        // set on the UI thread, whatever thread raises the event.
        _onTunnelStateChanged = state => Dispatcher.UIThread.Post(() => State = state);
        _tunnel.StateChanged += _onTunnelStateChanged;
        // Seeds State from the tunnel, so a view model created while a connection already exists
        // reflects it; this assignment runs OnStateChanged when the value differs from the field
        // default.
        State = _tunnel.State;
    }

    [ObservableProperty] private string _usernameDisplay = "";
    [ObservableProperty] private string _referralLink = "";
    [ObservableProperty] private string _connectedDurationText = "00:00:00";
    [ObservableProperty] private string? _connectedIpText;
    [ObservableProperty] private string? _connectedCityText;
    /// <summary>
    /// Placeholder shown until ApplyUsage runs.
    /// </summary>
    [ObservableProperty] private string _trafficRemainingText = "—";
    [ObservableProperty] private string _trafficPlanLabelText = "";
    [ObservableProperty] private string _expiryDateText = "—";
    [ObservableProperty] private string _expiryDaysLeftText = "";

    public ObservableCollection<ServerListItem> Servers { get; } = new();

    /// <summary>First server of each of the first four countries, in server-list
    /// order, shown as quick-connect shortcuts on the home screen.</summary>
    public ObservableCollection<ServerListItem> QuickConnectServers { get; } = new();

    /// <summary>
    /// Backing list for the country-grouped server list, derived from
    /// <see cref="Servers"/> by <see cref="RebuildGroups"/>.
    /// </summary>
    public ObservableCollection<ServerGroup> ServerGroups { get; } = new();

    [ObservableProperty]
    private string? _serverSearchText = "";

    /// <summary>
    /// Every keystroke in the search box triggers a full rebuild of the grouped list.
    /// </summary>
    partial void OnServerSearchTextChanged(string value) => RebuildGroups();

    /// <summary>
    /// Recomputes <see cref="ServerGroups"/> from <see cref="Servers"/>: applies
    /// the free-text search filter on name and country, groups by country and
    /// orders each group's servers by ping.
    /// </summary>
    public void RebuildGroups()
    {
        // A null or whitespace-only search gives a null or empty query, so no filter is applied.
        var query = ServerSearchText?.Trim();
        IEnumerable<ServerListItem> filtered = Servers;
        if (!string.IsNullOrEmpty(query))
        {
            filtered = filtered.Where(s =>
                s.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                s.Country.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // The groups are rebuilt from scratch instead of being diffed, so bound group views are
        // replaced on every rebuild.
        ServerGroups.Clear();
        // Case-sensitive ordinal sort of the country sort keys.
        foreach (var group in filtered.GroupBy(s => s.CountrySortKey).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Grouping is by CountrySortKey, but the header takes its country, flag and SOS flag
            // from the group's first item; GroupBy never yields an empty group, so First cannot
            // throw.
            var first = group.First();
            ServerGroups.Add(new ServerGroup(first.Country, first.FlagImage, first.IsSos,
                group.OrderBy(s => s.PingSortValue).ToList()));
        }
    }

    [ObservableProperty]
    private ServerListItem? _selectedServer;

    [RelayCommand]
    private void SelectServer(ServerListItem? item)
    {
        // A null argument is ignored, so this command cannot clear the selection.
        if (item != null) SelectedServer = item;
    }

    /// <summary>
    /// Whether the traffic speed row is shown; only while connected in
    /// Tun tunnel mode.
    /// </summary>
    [ObservableProperty]
    private bool _showSpeedStats;

    [ObservableProperty]
    private string _downloadSpeedText = "0 KB/s";

    [ObservableProperty]
    private string _uploadSpeedText = "0 KB/s";

    private readonly DispatcherTimer _speedTimer;
    private readonly DispatcherTimer _durationTimer;
    private readonly DispatcherTimer _accountCheckTimer;
    /// <summary>
    /// Zero means "no previous sample yet"; PollSpeed only records a baseline while this is zero.
    /// </summary>
    private long _lastRxBytes;
    private long _lastTxBytes;
    private DateTime _connectedSinceUtc;

    /// <summary>
    /// Bumped every time a connection-info lookup starts and on disconnect,
    /// so a slower lookup that outlives its connection can't overwrite a
    /// newer connection's IP/city text -- see <see cref="OnStateChanged"/>.
    /// </summary>
    private int _connectionInfoGeneration;

    /// <summary>
    /// Resolves this connection's public IP and city via
    /// <see cref="ConnectionInfoService"/> and -- only if
    /// <paramref name="generation"/> is still the current one -- writes each
    /// as it finishes, falling back to a localized "unavailable" text when a
    /// lookup returns nothing.
    /// </summary>
    private async Task RefreshConnectionInfoAsync(int generation)
    {
        // Both fields show the loading text before either lookup is awaited.
        ConnectedIpText = Loc.Get("Home_ConnectionInfo_Loading");
        ConnectedCityText = Loc.Get("Home_ConnectionInfo_Loading");

        // Both lookups start before either is awaited, so they run concurrently, and the IP text
        // appears as soon as its lookup finishes, even while the city lookup is still pending.
        var ipTask = ConnectionInfoService.FetchPublicIpAsync();
        var cityTask = ConnectionInfoService.FetchCityAsync();

        var ip = await ipTask;
        // If a disconnect or reconnect has bumped the generation in the meantime, the result is
        // dropped.
        if (generation == _connectionInfoGeneration)
            ConnectedIpText = ip ?? Loc.Get("Home_ConnectionInfo_Unavailable");

        var city = await cityTask;
        if (generation == _connectionInfoGeneration)
            ConnectedCityText = city ?? Loc.Get("Home_ConnectionInfo_Unavailable");
    }

    private static string FormatDuration(TimeSpan elapsed)
    {
        // A negative span, for example after the system clock moves backwards, shows as 00:00:00.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Hours do not wrap at 24: 26 h 5 min 3 s formats as "26:05:03".
        return $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    private void PollSpeed()
    {
        // The adapter is looked up by name on every tick; if it is not present, the tick does
        // nothing and the previous speed text stays.
        var iface = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Name == TunnelService.TunAdapterName);
        if (iface == null) return;
        var stats = iface.GetIPv4Statistics();
        var rx = stats.BytesReceived;
        var tx = stats.BytesSent;
        // The first sample after a reset only sets the baseline. After that, the one-second tick
        // makes the byte delta a per-second rate: a delta of 2,621,440 bytes becomes 2560 KB,
        // which shows as "2.5 MB/s".
        if (_lastRxBytes > 0)
        {
            DownloadSpeedText = FormatSpeed(rx - _lastRxBytes);
            UploadSpeedText = FormatSpeed(tx - _lastTxBytes);
        }
        _lastRxBytes = rx;
        _lastTxBytes = tx;
    }

    private static string FormatSpeed(long bytesPerSecond)
    {
        var kb = bytesPerSecond / 1024.0;
        // The unit switches at 1024 KB. For example, 1536 bytes gives "1.5 KB/s", and 0 gives "0
        // KB/s".
        return kb >= 1024 ? $"{kb / 1024.0:0.#} MB/s" : $"{kb:0.#} KB/s";
    }

    public string Token => _token;

    /// <summary>Unsubscribes from the shared tunnel once this session is signed out, so a
    /// later session's connection no longer drives this view model's timers and notifications.</summary>
    public void DetachFromTunnel() => _tunnel.StateChanged -= _onTunnelStateChanged;

    /// <summary>
    /// These events carry no data; whoever subscribes handles navigation and sign-out.
    /// </summary>
    public event Action? LoggedOut;
    public event Action? SettingsRequested;
    public event Action? ServersRequested;

    [RelayCommand]
    private void OpenSettings() => SettingsRequested?.Invoke();

    [RelayCommand]
    private void OpenServers() => ServersRequested?.Invoke();

    [RelayCommand]
    private void OpenRenewLink() => UrlOpener.Open("https://renew.example/subscription");

    public async Task LoadAsync()
    {
        // Cached data fills the screen immediately; RefreshAsync then overwrites it with network
        // results, and pinging comes last so it works on the refreshed list and _subUrl.
        LoadFromCache();
        await RefreshAsync();
        await ApplyCachedOrFreshPingAsync();
    }

    /// <summary>
    /// Reuses a cached ping result set (<see cref="AppPrefs.GetLastPingResults"/>,
    /// under an hour old and from the same subscription) instead of
    /// re-pinging every server on each launch. Falls back to a fresh
    /// <see cref="PingAllAsync"/> otherwise.
    /// </summary>
    private async Task ApplyCachedOrFreshPingAsync()
    {
        // There is nothing to ping or match a cache against.
        if (Servers.Count == 0) return;

        // The cache is reused only when it exists, belongs to the current subscription URL and is
        // less than 3,600,000 ms old; cachedAt is Unix milliseconds.
        var (cachedJson, cachedAt, cachedSub) = AppPrefs.GetLastPingResults();
        if (cachedJson != null && cachedSub == _subUrl && cachedAt != null &&
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - cachedAt.Value < TimeSpan.FromHours(1).TotalMilliseconds)
        {
            try
            {
                var results = JsonSerializer.Deserialize<List<PingResult>>(cachedJson);
                if (results != null)
                {
                    // Duplicate tags make ToDictionary throw, which lands in the catch below and
                    // leads to a fresh ping.
                    var byTag = results.ToDictionary(r => r.Tag);
                    foreach (var item in Servers)
                    {
                        // Servers with no cached entry keep whatever ping state they already had.
                        if (byTag.TryGetValue(item.Entry.Tag, out var result)) item.ApplyPing(result);
                    }
                    RebuildGroups();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Unreadable cache: fall through to a fresh ping.
                Logger.Warn($"ApplyCachedOrFreshPingAsync: cached ping data unreadable, re-pinging instead: {ex.Message}");
            }
        }

        await PingAllAsync();
    }

    private void LoadFromCache()
    {
        var accountJson = AppPrefs.LastAccountJson;
        if (accountJson != null)
        {
            try
            {
                // Non-JSON or a non-object value throws and is caught below, leaving the account
                // fields unchanged.
                var node = JsonNode.Parse(accountJson)!.AsObject();
                UsernameDisplay = node["username"]?.GetValue<string>() ?? "";
                // This cached URL also gates the config cache below and the ping cache in
                // ApplyCachedOrFreshPingAsync.
                _subUrl = node["sub_url"]?.GetValue<string>();
                ReferralLink = node["referral_link"]?.GetValue<string>() ?? "";
            }
            catch (Exception ex) { Logger.Warn($"LoadFromCache account: {ex.Message}"); }
        }

        var usageJson = AppPrefs.LastUsageJson;
        if (usageJson != null)
        {
            try
            {
                var usage = JsonSerializer.Deserialize<UsageInfo>(usageJson);
                if (usage != null) ApplyUsage(usage);
            }
            catch (Exception ex) { Logger.Warn($"LoadFromCache usage: {ex.Message}"); }
        }

        var (configText, _, configSub) = AppPrefs.GetLastConfigText();
        // The cached config is shown only if it was saved for the same subscription URL. When
        // there is no account cache, _subUrl stays null and only a config saved with a null URL
        // matches.
        if (configText != null && configSub == _subUrl)
            PopulateServers(ServerParser.Parse(configText));
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        ErrorMessage = null;

        var appConfig = await ApiClient.GetAppConfigAsync();
        // When the app config fetch fails, the previously stored name style is kept.
        if (appConfig != null)
            AppPrefs.ServerNameStyle = appConfig.ServerNameStyle;

        var subscriptions = await ApiClient.GetSubscriptionsAsync(_token);
        if (subscriptions == null)
        {
            ErrorMessage = Loc.Get("Home_Error_SubscriptionFetchFailed");
            return;
        }
        if (subscriptions.Subscriptions.Count == 0)
        {
            ErrorMessage = Loc.Get("Home_Error_NoActiveSubscription");
            return;
        }

        // Only the first subscription is used; any others are ignored.
        var sub = subscriptions.Subscriptions[0];
        UsernameDisplay = sub.Username;
        _subUrl = sub.SubUrl;
        ReferralLink = subscriptions.ReferralLink;
        // The property names written here are the same ones LoadFromCache reads back.
        AppPrefs.LastAccountJson = JsonSerializer.Serialize(new
        {
            username = sub.Username,
            sub_url = sub.SubUrl,
            referral_link = subscriptions.ReferralLink
        });

        var usage = await SubscriptionClient.FetchUsageAsync(sub.SubUrl);
        if (usage != null)
        {
            ApplyUsage(usage);
            AppPrefs.LastUsageJson = JsonSerializer.Serialize(usage);
        }
        else
        {
            // A usage failure does not stop the refresh; the config fetch still runs, and the
            // error text is combined below if it fails too.
            ErrorMessage = Loc.Get("Home_Error_UsageFetchFailed");
        }

        var configText = await SubscriptionClient.FetchConfigLinksAsync(sub.SubUrl);
        if (configText != null)
        {
            var blocked = SubscriptionClient.ExtractBlockedStatus(configText);
            if (blocked != null)
            {
                // A disabled account logs out, which also clears the cached account data.
                if (blocked.IsDisabled)
                {
                    Logout();
                    return;
                }
                ErrorMessage = blocked.Message;
                // A blocked but still enabled subscription shows its message and empties every
                // server list. It returns before SaveLastConfigText, so the blocked config is
                // never cached.
                Servers.Clear();   // don't let a previously-populated server list lie
                QuickConnectServers.Clear();
                SelectedServer = null;
                RebuildGroups();
                return;
            }
            // The config is saved together with its subscription URL, which lets LoadFromCache
            // check it against _subUrl on the next launch.
            AppPrefs.SaveLastConfigText(configText, sub.SubUrl);
            PopulateServers(ServerParser.Parse(configText));
        }
        else
        {
            ErrorMessage = ErrorMessage == null
                ? Loc.Get("Home_Error_ServersFetchFailed")
                : Loc.Get("Home_Error_UsageAndServersFetchFailed");
        }
    }

    /// <summary>
    /// While connected, re-checks the subscription for a blocked status; on
    /// one, shows a notification and either logs out (disabled account) or
    /// shows the message and disconnects.
    /// </summary>
    private async Task CheckAccountStatusAsync()
    {
        // The timer only runs while connected, but this guard also covers a tick that fires just
        // as the state changes.
        if (State != ConnectionState.Connected || _subUrl == null) return;
        var configText = await SubscriptionClient.FetchConfigLinksAsync(_subUrl);
        // A failed fetch is ignored silently; the next 60-second tick tries again.
        if (configText == null) return;

        var blocked = SubscriptionClient.ExtractBlockedStatus(configText);

        if (blocked == null)
        {
            return;
        }

        NotificationService.Show(Loc.Get("Home_Error_AccountBlocked_Title"), blocked.Message);
        if (blocked.IsDisabled)
        {
            Logout();
            return;
        }
        ErrorMessage = blocked.Message;
        // Disconnecting raises the tunnel's StateChanged, and OnStateChanged then stops this
        // timer.
        await _tunnel.DisconnectAsync();
    }

    private void PopulateServers(List<ServerEntry> entries)
    {
        // The selection survives a reload by tag: the current selection first, then the last
        // preferred tag from preferences, then the first server; with an empty list it becomes
        // null.
        var previouslySelectedTag = SelectedServer?.Entry.Tag ?? AppPrefs.LastPreferredTag;
        Servers.Clear();
        foreach (var entry in entries) Servers.Add(new ServerListItem(entry));
        SelectedServer = Servers.FirstOrDefault(s => s.Entry.Tag == previouslySelectedTag) ?? Servers.FirstOrDefault();
        // The items are new objects, so the connected flag is matched by IdentityKey instead of by
        // reference.
        foreach (var item in Servers)
            item.IsConnected = _tunnel.CurrentServer?.IdentityKey == item.Entry.IdentityKey;

        // Number the servers within each country group by their position in
        // the server list -- see ServerListItem.SetOccurrenceInCountry.
        foreach (var countryGroup in Servers.GroupBy(s => s.Country))
        {
            // Numbering starts at 1 in list order: for servers DE, FR, DE the two DE servers get 1
            // and 2, and FR gets 1.
            var occurrence = 0;
            foreach (var item in countryGroup)
                item.SetOccurrenceInCountry(++occurrence);
        }

        RebuildGroups();

        // First server of each country group, in server-list order, for the
        // first four countries.
        QuickConnectServers.Clear();
        // GroupBy keeps groups in order of first appearance, so these are the first four distinct
        // countries in list order. They are grouped by Country, whereas RebuildGroups groups by
        // CountrySortKey.
        foreach (var server in Servers.GroupBy(s => s.Country).Select(g => g.First()).Take(4))
        {
            QuickConnectServers.Add(server);
        }
    }

    private void ApplyUsage(UsageInfo u)
    {
        // Converts bytes to GiB with one optional decimal: 5,368,709,120 bytes gives "5", and
        // 1,610,612,736 gives "1.5".
        static string GbText(long bytes) => $"{bytes / 1024.0 / 1024.0 / 1024.0:0.#}";

        // A zero or negative total is treated as an unlimited plan.
        if (u.TotalBytes > 0)
        {
            // Clamped at zero when usage exceeds the quota: a 10 GiB plan with 12 GiB used shows
            // "0".
            var remaining = Math.Max(0, u.TotalBytes - u.UploadBytes - u.DownloadBytes);
            TrafficRemainingText = GbText(remaining);
            TrafficPlanLabelText = Loc.Format("Subscription_PlanGb", GbText(u.TotalBytes));
        }
        else
        {
            TrafficRemainingText = "∞";
            TrafficPlanLabelText = Loc.Get("Subscription_UnlimitedPlan");
        }

        if (u.ExpireEpoch > 0)
        {
            var expiry = DateTimeOffset.FromUnixTimeSeconds(u.ExpireEpoch);
            // Days truncates toward zero, so 23 hours left shows 0 days, and 23 hours past expiry
            // is also 0, not expired; the expired text appears only once a full day has passed.
            var daysLeft = (expiry - DateTimeOffset.UtcNow).Days;
            // The month abbreviation follows the current culture.
            ExpiryDateText = expiry.ToString("d MMM yyyy");
            ExpiryDaysLeftText = daysLeft >= 0 ? Loc.Format("Subscription_DaysLeft", daysLeft) : Loc.Get("Home_Usage_Expired");
        }
        else
        {
            ExpiryDateText = Loc.Get("Subscription_NoExpiry");
            ExpiryDaysLeftText = "";
        }
    }

    [ObservableProperty]
    private bool _isPinging;

    [RelayCommand]
    private async Task PingAllAsync()
    {
        // IsPinging prevents overlapping runs, whether they come from the command or from
        // ApplyCachedOrFreshPingAsync.
        if (Servers.Count == 0 || IsPinging) return;
        IsPinging = true;
        try
        {
            var results = await PingService.PingServersAsync(Servers.Select(s => s.Entry), 4000);
            var byTag = results.ToDictionary(r => r.Tag);
            foreach (var item in Servers)
            {
                if (byTag.TryGetValue(item.Entry.Tag, out var result))
                    item.ApplyPing(result);
            }
            // RebuildGroups re-sorts each country's servers by their new PingSortValue.
            RebuildGroups();   // re-sort by the fresh latency

            // Persist the latest results so the next launch can reuse them
            // instead of re-pinging from scratch.
            var resultsJson = JsonSerializer.Serialize(results);
            // Without a subscription URL the results cannot be matched later, so they are not
            // saved.
            if (_subUrl != null)
                AppPrefs.SaveLastPingResults(resultsJson, _subUrl);
        }
        finally { IsPinging = false; }
    }

    /// <summary>
    /// A change to State re-evaluates CanToggleConnection, so the button enables or disables as the
    /// tunnel moves through its states.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
    private ConnectionState _state;

    /// <summary>
    /// These are computed properties; OnStateChanged raises their change notifications by hand.
    /// </summary>
    public bool IsConnected => State == ConnectionState.Connected;
    public bool IsConnectingState => State == ConnectionState.Connecting;
    public bool IsDisconnectingState => State == ConnectionState.Disconnecting;
    public bool IsIdle => State == ConnectionState.Disconnected;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [RelayCommand(CanExecute = nameof(CanToggleConnection))]
    private async Task ToggleConnectionAsync()
    {
        ErrorMessage = null;
        // Disconnecting does not set IsBusy; CanToggleConnection keeps the command disabled while
        // State is Disconnecting.
        if (State == ConnectionState.Connected)
        {
            await _tunnel.DisconnectAsync();
            return;
        }

        if (SelectedServer == null)
        {
            ErrorMessage = Loc.Get("Home_Error_SelectServer");
            return;
        }
        // Captured before the await, so a selection changed while connecting does not change which
        // server is marked as connected.
        var server = SelectedServer;
        IsBusy = true;
        try
        {
            await _tunnel.ConnectAsync(server.Entry);
            // The subscription URL is recorded only after ConnectAsync succeeds.
            if (_subUrl != null) AppPrefs.LastSubUrl = _subUrl;
            // Compared by reference to the item that was connected, even if another was selected meanwhile.
            foreach (var item in Servers) item.IsConnected = item == server;
            if (AppPrefs.ConnectSoundEnabled) NotificationService.PlaySound("complete");
        }
        catch (Exception ex)
        {
            // The failure is shown and logged but not rethrown; finally still clears IsBusy.
            ErrorMessage = Loc.Format("Home_Error_ConnectFailed", ex.Message);
            Logger.Error("Connect failed", ex);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Toggling is allowed only when idle or connected, never during Connecting or Disconnecting,
    /// and never while a connect is in progress.
    /// </summary>
    private bool CanToggleConnection() => !IsBusy
        && (State == ConnectionState.Disconnected || State == ConnectionState.Connected);

    [RelayCommand]
    private void Logout()
    {
        // The tunnel is disconnected synchronously before the session and caches are cleared, so
        // no connection survives the sign-out.
        _tunnel.DisconnectSync();
        SessionStore.Clear();
        AppPrefs.ClearAccountCaches();
        LoggedOut?.Invoke();
    }

    partial void OnStateChanged(ConnectionState value)
    {
        // The four computed state flags are notified before the notifications, timers and speed
        // row below react to the new state.
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsConnectingState));
        OnPropertyChanged(nameof(IsDisconnectingState));
        OnPropertyChanged(nameof(IsIdle));
        if (value == ConnectionState.Connected)
        {
            // The connected server's country, not that of a server selected while connecting.
            var countryName = Servers.FirstOrDefault(s => s.Entry.IdentityKey == _tunnel.CurrentServer?.IdentityKey)?.Country ?? "";
            NotificationService.Show("ZalmeRa", Loc.Format("Notification_Connected", countryName));
        }
        else if (value == ConnectionState.Disconnected)
        {
            NotificationService.Show("ZalmeRa", Loc.Get("Notification_Disconnected"));
        }

        if (value == ConnectionState.Connected)
        {
            // The start time is reset on every transition into Connected, so a reconnect restarts
            // the duration at zero.
            _connectedSinceUtc = DateTime.UtcNow;
            ConnectedDurationText = "00:00:00";
            _durationTimer.Start();
            _accountCheckTimer.Start();
            // The generation is incremented and then captured, so only this lookup can write IP
            // and city text until the next state change.
            var generation = ++_connectionInfoGeneration;
            // The lookup is not awaited, so OnStateChanged returns at once while the lookups
            // finish in the background.
            _ = RefreshConnectionInfoAsync(generation);
        }
        else
        {
            _durationTimer.Stop();
            _accountCheckTimer.Stop();
            // Any state other than Connected invalidates in-flight lookups before their text is
            // cleared.
            ++_connectionInfoGeneration;
            ConnectedIpText = null;
            ConnectedCityText = null;
        }

        // The speed row depends on the tunnel mode in preferences at the moment the state becomes
        // Connected.
        if (value == ConnectionState.Connected && AppPrefs.Tunnel == TunnelMode.Tun)
        {
            // Resetting the baseline stops the first tick from computing a rate against counters
            // from an earlier session.
            _lastRxBytes = 0;
            _lastTxBytes = 0;
            ShowSpeedStats = true;
            _speedTimer.Start();
        }
        else
        {
            _speedTimer.Stop();
            ShowSpeedStats = false;
            DownloadSpeedText = "0 KB/s";
            UploadSpeedText = "0 KB/s";
        }
    }

    partial void OnSelectedServerChanged(ServerListItem? value)
    {
        // Mirrors the selection onto every item's IsSelected flag, so exactly the selected item,
        // or none when null, is highlighted.
        foreach (var item in Servers)
            item.IsSelected = item == value;
    }
}
