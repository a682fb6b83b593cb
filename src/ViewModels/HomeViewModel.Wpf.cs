/*
 * Backs the home screen: it shows account, traffic and expiry details, lists the subscription's
 * servers with ping results, and connects or disconnects the shared tunnel. LoadAsync first
 * restores cached account, usage and server data, then refreshes them from the API and
 * subscription link, then applies cached or fresh pings. Connection state arrives from the
 * tunnel's StateChanged event and is marshalled onto the UI dispatcher; each change drives
 * notifications, the duration, speed and account-check timers, and the IP and city lookup. The
 * subscription URL is kept in a field and keys the cached server list and ping results, so they
 * are only reused for the same subscription. Because the tunnel is a shared singleton,
 * DetachFromTunnel must be called when a session ends, or the service keeps calling this
 * instance's handler.
 */
using System.Collections.ObjectModel;
using System.Media;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalmeRa.App.Models;
using ZalmeRa.App.Services;

namespace ZalmeRa.App.ViewModels;

public partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// Shared tunnel instance; this view model never owns the connection and only learns its state
    /// through StateChanged.
    /// </summary>
    private readonly TunnelService _tunnel = TunnelService.Instance;
    /// <summary>
    /// Held in a field so DetachFromTunnel can remove the exact delegate that was added; a new
    /// lambda would not match and would stay subscribed.
    /// </summary>
    private readonly Action<ConnectionState> _onTunnelStateChanged;
    private readonly string _token;
    /// <summary>
    /// Null until LoadFromCache or RefreshAsync sets it; CheckAccountStatusAsync does nothing while
    /// it is null, and no ping results are saved.
    /// </summary>
    private string? _subUrl;

    /// <summary>
    /// All three are DispatcherTimers, so their ticks run on the UI thread and can set bound
    /// properties directly; OnStateChanged is the only place they are started or stopped.
    /// </summary>
    private readonly DispatcherTimer _speedTimer;
    private readonly DispatcherTimer _durationTimer;
    private readonly DispatcherTimer _accountCheckTimer;
    /// <summary>
    /// Zero means no baseline sample yet, so the first tick after connecting only records counters
    /// and shows no speed.
    /// </summary>
    private long _lastRxBytes;
    private long _lastTxBytes;
    private DateTime _connectedSinceUtc;
    /// <summary>
    /// RefreshConnectionInfoAsync captures this value when it starts and drops its results if the
    /// counter has moved on by the time they arrive.
    /// </summary>
    private int _connectionInfoGeneration;

    public string Token => _token;

    /// <summary>Unsubscribes from the shared tunnel once this session is signed out.</summary>
    public void DetachFromTunnel() => _tunnel.StateChanged -= _onTunnelStateChanged;

    /// <summary>Fires when the user logs out.</summary>
    public event Action? LoggedOut;

    /// <summary>Fires to navigate to the Settings view.</summary>
    public event Action? SettingsRequested;

    /// <summary>Fires to navigate to the Servers view.</summary>
    public event Action? ServersRequested;

    /// <summary>
    /// The toolkit generates OpenSettingsCommand, OpenServersCommand and OpenRenewLinkCommand from
    /// these methods for the view to bind to.
    /// </summary>
    [RelayCommand]
    private void OpenSettings() => SettingsRequested?.Invoke();

    [RelayCommand]
    private void OpenServers() => ServersRequested?.Invoke();

    [RelayCommand]
    private void OpenRenewLink() => UrlOpener.Open("https://t.me/ExampleRenewalBot");

    /// <summary>
    /// Timers are created here but stay stopped. Assigning the tunnel's current state runs
    /// OnStateChanged only if it differs from the default Disconnected, because the generated
    /// setter skips equal values; an already-connected tunnel therefore starts the timers
    /// immediately.
    /// </summary>
    public HomeViewModel(string token)
    {
        _token = token;

        _speedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _speedTimer.Tick += (_, _) => PollSpeed();

        _durationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _durationTimer.Tick += (_, _) =>
        {
            // Elapsed time is measured from the moment Connected was seen, e.g. 3725 seconds shows
            // as "01:02:05".
            ConnectedDurationText = FormatDuration(DateTime.UtcNow - _connectedSinceUtc);
        };

        _accountCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // The check is started without being awaited; it returns immediately unless the tunnel is
        // connected and a subscription URL is known.
        _accountCheckTimer.Tick += (_, _) => _ = CheckAccountStatusAsync();

        // StateChanged may be raised off the UI thread, so the assignment is sent to the
        // dispatcher; Invoke blocks the raising thread until State has been set.
        _onTunnelStateChanged = state =>
            Application.Current.Dispatcher.Invoke(() => State = state);
        _tunnel.StateChanged += _onTunnelStateChanged;
        State = _tunnel.State;
    }

    // Shows the tunnel's egress IP and the city it resolves to.
    private async Task RefreshConnectionInfoAsync(int generation)
    {
        ConnectedIpText = Loc.Get("Home_ConnectionInfo_Loading");
        ConnectedCityText = Loc.Get("Home_ConnectionInfo_Loading");

        // Both lookups start before either is awaited, so they run concurrently; the IP is still
        // applied first even if the city arrives earlier.
        var ipTask = Services.ConnectionInfoService.FetchPublicIpAsync();
        var cityTask = Services.ConnectionInfoService.FetchCityAsync();

        var ip = await ipTask;
        if (generation == _connectionInfoGeneration)
            ConnectedIpText = ip ?? Loc.Get("Home_ConnectionInfo_Unavailable");

        var city = await cityTask;
        if (generation == _connectionInfoGeneration)
            ConnectedCityText = city ?? Loc.Get("Home_ConnectionInfo_Unavailable");
    }

    private static string FormatDuration(TimeSpan elapsed)
    {
        // A negative span, e.g. after the system clock moves backwards, shows as zero.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // TotalHours is used so hours keep counting past a day: 26 h 3 min 4 s gives "26:03:04".
        return $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    private void PollSpeed()
    {
        // If the tunnel adapter is not present yet, the tick does nothing and the baseline stays
        // unset.
        var iface = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Name == "ZalmeRaTun");
        if (iface is null) return;

        // The counters are cumulative, so the difference between ticks one second apart is bytes
        // per second.
        var stats = iface.GetIPv4Statistics();
        if (_lastRxBytes > 0)
        {
            DownloadSpeedText = FormatSpeed(stats.BytesReceived - _lastRxBytes);
            UploadSpeedText = FormatSpeed(stats.BytesSent - _lastTxBytes);
        }
        _lastRxBytes = stats.BytesReceived;
        _lastTxBytes = stats.BytesSent;
    }

    private static string FormatSpeed(long bytesPerSecond)
    {
        // For example, 1,572,864 bytes gives 1536 KB, shown as "1.5 MB/s"; 512 bytes gives "0.5
        // KB/s".
        double kbps = bytesPerSecond / 1024.0;
        return kbps >= 1024 ? $"{kbps / 1024:0.#} MB/s" : $"{kbps:0.#} KB/s";
    }

    [ObservableProperty]
    private string _usernameDisplay = "";

    [ObservableProperty]
    private string _referralLink = "";

    [ObservableProperty]
    private string _connectedDurationText = "00:00:00";

    [ObservableProperty]
    private string? _connectedIpText;

    [ObservableProperty]
    private string? _connectedCityText;

    [ObservableProperty]
    private string _trafficRemainingText = "—";

    [ObservableProperty]
    private string _trafficPlanLabelText = "";

    [ObservableProperty]
    private string _expiryDateText = "—";

    [ObservableProperty]
    private string _expiryDaysLeftText = "";

    /// <summary>
    /// Each change re-evaluates CanToggleConnection, enabling or disabling the connect button.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
    private ConnectionState _state = ConnectionState.Disconnected;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleConnectionCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private ServerListItem? _selectedServer;

    public ObservableCollection<ServerListItem> Servers { get; } = new();

    public ObservableCollection<ServerListItem> QuickConnectServers { get; } = new();

    [ObservableProperty]
    private bool _isPinging;

    [ObservableProperty]
    private bool _showSpeedStats;

    [ObservableProperty]
    private string _serverSearchText = "";

    [ObservableProperty]
    private string _downloadSpeedText = "0 KB/s";

    [ObservableProperty]
    private string _uploadSpeedText = "0 KB/s";

    /// <summary>
    /// Generated hook called by the State setter after the value changes. Only Connected and
    /// Disconnected raise a notification; any other state still stops the duration and account
    /// timers, hides speed stats and clears the IP and city.
    /// </summary>
    partial void OnStateChanged(ConnectionState value)
    {
        if (value == ConnectionState.Connected)
        {
            // The country is found by identity key in the current server list; if the connected
            // server is not listed, the notification uses an empty country.
            string country = Servers.FirstOrDefault(s => s.Entry.IdentityKey == _tunnel.CurrentServer?.IdentityKey)?.Country ?? "";
            NotificationService.Show(
                "ZalmeRa",
                Loc.Format("Notification_Connected", country),
                System.Windows.Forms.ToolTipIcon.Info);
        }
        else if (value == ConnectionState.Disconnected)
        {
            NotificationService.Show(
                "ZalmeRa",
                Loc.Get("Notification_Disconnected"),
                System.Windows.Forms.ToolTipIcon.Info);
        }

        if (value == ConnectionState.Connected)
        {
            // The duration restarts from zero on every Connected transition, including reconnects.
            _connectedSinceUtc = DateTime.UtcNow;
            ConnectedDurationText = "00:00:00";
            _durationTimer.Start();
            _accountCheckTimer.Start();

            // Bumping the generation makes any still-in-flight lookup from a prior
            // connection (or a previous failed attempt) discard its result on arrival.
            _ = RefreshConnectionInfoAsync(++_connectionInfoGeneration);
        }
        else
        {
            _durationTimer.Stop();
            _accountCheckTimer.Stop();

            // Same invalidation on disconnect: ensures a lookup that lands after the
            // tunnel is already down can't repopulate values the user can no longer see.
            _connectionInfoGeneration++;
            ConnectedIpText = null;
            ConnectedCityText = null;
        }

        // Speed stats only appear in ZalmeRa tunnel mode; every other state or mode stops the
        // timer and resets the texts to zero.
        if (value == ConnectionState.Connected && AppPrefs.Tunnel == TunnelMode.ZalmeRa)
        {
            // Resetting the baseline stops the first tick after a reconnect from subtracting
            // counters left over from an earlier session.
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

    /// <summary>
    /// Steps run in order: app config, subscriptions, usage, then server links. ErrorMessage is
    /// cleared first so later steps can set it, and the server step reads it to tell whether usage
    /// also failed.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        ErrorMessage = null;

        var appConfig = await ApiClient.GetAppConfigAsync();
        if (appConfig != null)
        {
            // Stored before any servers are parsed later in this method.
            AppPrefs.ServerNameStyle = appConfig.ServerNameStyle;
        }

        var subs = await ApiClient.GetSubscriptionsAsync(_token);

        if (subs is null)
        {
            ErrorMessage = Loc.Get("Home_Error_SubscriptionFetchFailed");
            return;
        }
        if (subs.Subscriptions.Count == 0)
        {
            ErrorMessage = Loc.Get("Home_Error_NoActiveSubscription");
            return;
        }

        // Only the first subscription is used; any others in the response are ignored.
        const int subIndex = 0;
        var sub = subs.Subscriptions[subIndex];

        UsernameDisplay = sub.Username;
        _subUrl = sub.SubUrl;
        ReferralLink = subs.ReferralLink;

        // Cache account info so it's available offline
        var accountInfo = new { username = sub.Username, sub_url = sub.SubUrl, referral_link = subs.ReferralLink };
        AppPrefs.LastAccountJson = JsonSerializer.Serialize(accountInfo);

        var usage = await SubscriptionClient.FetchUsageAsync(sub.SubUrl);
        if (usage is not null)
        {
            ApplyUsage(usage);
            // Usage is cached only on success, so a failed fetch leaves the previous cached values
            // in place.
            AppPrefs.LastUsageJson = JsonSerializer.Serialize(usage);
        }
        else
        {
            ErrorMessage = Loc.Get("Home_Error_UsageFetchFailed");
        }

        var configText = await SubscriptionClient.FetchConfigLinksAsync(sub.SubUrl);
        if (configText != null)
        {
            var blocked = SubscriptionClient.ExtractBlockedStatus(configText);
            if (blocked != null)
            {
                // A disabled account ends the session outright; any other blocked status keeps the
                // user signed in but shows the message and empties both server lists.
                if (blocked.IsDisabled)
                {
                    Logout();
                    return;
                }

                ErrorMessage = blocked.Message;
                Servers.Clear();
                QuickConnectServers.Clear();
                SelectedServer = null;
            }
            else
            {
                // Saved together with its subscription URL so LoadFromCache restores it only for
                // the same subscription.
                AppPrefs.SaveLastConfigText(configText, sub.SubUrl);
                PopulateServers(ServerParser.Parse(configText));
            }
        }
        else
        {
            // A non-null ErrorMessage at this point can only come from the failed usage fetch, so
            // both failures are reported in one message.
            ErrorMessage = ErrorMessage == null
                ? Loc.Get("Home_Error_ServersFetchFailed")
                : Loc.Get("Home_Error_UsageAndServersFetchFailed");
        }
    }

    // Re-checks a live session's subscription status once a minute.
    private async Task CheckAccountStatusAsync()
    {
        // A failed fetch or an unblocked status returns silently; only a blocked status notifies
        // the user.
        if (State != ConnectionState.Connected || _subUrl is null) return;

        var configText = await SubscriptionClient.FetchConfigLinksAsync(_subUrl);
        if (configText is null) return;

        var blocked = SubscriptionClient.ExtractBlockedStatus(configText);
        if (blocked is null) return;

        NotificationService.Show(
            Loc.Get("Home_Error_AccountBlocked_Title"),
            blocked.Message,
            System.Windows.Forms.ToolTipIcon.Info);

        if (blocked.IsDisabled)
        {
            Logout();
            return;
        }

        ErrorMessage = blocked.Message;
        // Disconnecting changes State, and OnStateChanged then stops this timer.
        await _tunnel.DisconnectAsync();
    }

    private void PopulateServers(List<ServerEntry> entries)
    {
        // Items are recreated below, so the selection is carried over by tag, preferring the
        // current choice and then the stored preference.
        string? previouslySelectedTag = SelectedServer?.Entry.Tag ?? AppPrefs.LastPreferredTag;

        Servers.Clear();
        foreach (var e in entries)
        {
            Servers.Add(new ServerListItem(e));
        }

        // Falls back to the first server, or null when the list is empty.
        SelectedServer = Servers.FirstOrDefault(s => s.Entry.Tag == previouslySelectedTag) ?? Servers.FirstOrDefault();

        // Matched by identity key because the items are new objects and cannot be compared with
        // the ones marked earlier.
        foreach (var s in Servers)
            s.IsConnected = _tunnel.CurrentServer?.IdentityKey == s.Entry.IdentityKey;

        // Number servers within each country group so two servers in the same
        // country don't display identically.
        foreach (var group in Servers.GroupBy(s => s.Country))
        {
            int n = 0;
            foreach (var item in group)
                item.SetOccurrenceInCountry(++n);
        }

        QuickConnectServers.Clear();
        // Takes the first server of each country in order of first appearance, for at most four
        // countries.
        foreach (var s in Servers
            .GroupBy(s => s.Country)
            .Select(g => g.First())
            .Take(4))
        {
            QuickConnectServers.Add(s);
        }
    }

    private void ApplyUsage(UsageInfo u)
    {
        // Divides by 1024 three times, e.g. 1,610,612,736 bytes gives "1.5".
        static string GbText(long bytes) => (bytes / 1024.0 / 1024 / 1024).ToString("0.#");

        // A total of zero or less is treated as an unlimited plan.
        if (u.TotalBytes > 0)
        {
            // Clamped so overuse shows zero: a 10 GB plan with 12 GB used shows "0".
            long remaining = Math.Max(0, u.TotalBytes - u.UploadBytes - u.DownloadBytes);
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
            // Days truncates toward zero: 1.9 days left gives 1, and a plan that expired half a
            // day ago gives 0, which still shows as days left rather than expired.
            int daysLeft = (expiry - DateTimeOffset.UtcNow).Days;
            ExpiryDateText = expiry.ToString("d MMM yyyy");
            ExpiryDaysLeftText = daysLeft >= 0 ? Loc.Format("Subscription_DaysLeft", daysLeft) : Loc.Get("Home_Usage_Expired");
        }
        else
        {
            ExpiryDateText = Loc.Get("Subscription_NoExpiry");
            ExpiryDaysLeftText = "";
        }
    }

    /// <summary>
    /// The cache is loaded first so the screen fills at once and the subscription URL is known;
    /// RefreshAsync may then replace everything, and pings come last because they need the final
    /// server list.
    /// </summary>
    public async Task LoadAsync()
    {
        LoadFromCache();
        await RefreshAsync();
        await ApplyCachedOrFreshPingAsync();
    }

    [RelayCommand]
    private async Task PingAllAsync()
    {
        // Does nothing with no servers or while a ping run is already going.
        if (Servers.Count == 0 || IsPinging) return;
        IsPinging = true;

        try
        {
            var entries = Servers.Select(s => s.Entry);
            var results = await PingService.PingServersAsync(entries, 4000);

            // ToDictionary needs unique tags and throws on a duplicate; finally still clears
            // IsPinging.
            var byTag = results.ToDictionary(r => r.Tag, r => r);
            foreach (var s in Servers)
            {
                if (byTag.TryGetValue(s.Entry.Tag, out var r))
                    s.ApplyPing(r);
            }

            // Results are saved only when a subscription URL is known, so they can be matched to
            // it later.
            var json = JsonSerializer.Serialize(results);
            if (_subUrl != null)
                AppPrefs.SaveLastPingResults(json, _subUrl);
        }
        finally
        {
            IsPinging = false;
        }
    }

    private async Task ApplyCachedOrFreshPingAsync()
    {
        if (Servers.Count == 0) return;

        var (pingJson, pingTimestamp, pingSubUrl) = AppPrefs.GetLastPingResults();
        // The cache is used only for the same subscription and only within an hour: results saved
        // 50 minutes ago are reused, 61 minutes ago trigger a fresh ping.
        bool pingCacheValid = pingJson != null
            && pingSubUrl == _subUrl
            && pingTimestamp.HasValue
            && (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - pingTimestamp.Value) < TimeSpan.FromHours(1).TotalMilliseconds;

        if (pingCacheValid)
        {
            try
            {
                // A null result falls through to a fresh ping, as does unreadable JSON via the
                // catch below.
                var cached = JsonSerializer.Deserialize<List<PingResult>>(pingJson!);
                if (cached != null)
                {
                    var byTag = cached.ToDictionary(r => r.Tag, r => r);
                    foreach (var s in Servers)
                    {
                        if (byTag.TryGetValue(s.Entry.Tag, out var r))
                            s.ApplyPing(r);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"ApplyCachedOrFreshPingAsync: cached ping data unreadable, re-pinging instead: {ex.Message}");
            }
        }

        // No usable cache (first launch, different subscription, or older than an hour).
        await PingAllAsync();
    }

    /// <summary>
    /// Sets _subUrl from the cached account before the server check below; without a cached
    /// account, _subUrl stays null and only a config cached with a null URL would match.
    /// </summary>
    private void LoadFromCache()
    {
        // Load cached account info
        var accountJson = AppPrefs.LastAccountJson;
        if (accountJson != null)
        {
            try
            {
                // Invalid JSON or a non-object root throws and is logged, leaving the fields as
                // they were.
                var doc = JsonNode.Parse(accountJson)!.AsObject();
                UsernameDisplay = doc["username"]?.GetValue<string>() ?? "";
                _subUrl = doc["sub_url"]?.GetValue<string>();
                ReferralLink = doc["referral_link"]?.GetValue<string>() ?? "";
            }
            catch (Exception ex)
            {
                Logger.Warn($"LoadFromCache account: {ex.Message}");
            }
        }

        // Load cached usage
        var usageJson = AppPrefs.LastUsageJson;
        if (usageJson != null)
        {
            try
            {
                var usage = JsonSerializer.Deserialize<UsageInfo>(usageJson);
                if (usage != null)
                    ApplyUsage(usage);
            }
            catch (Exception ex)
            {
                Logger.Warn($"LoadFromCache usage: {ex.Message}");
            }
        }

        // Load cached server list for the same subscription
        var (configText, _, configSubUrl) = AppPrefs.GetLastConfigText();
        if (configText != null && configSubUrl == _subUrl)
        {
            var entries = ServerParser.Parse(configText);
            PopulateServers(entries);
        }
    }

    /// <summary>
    /// The generated command uses CanToggleConnection, re-evaluated whenever State or IsBusy
    /// changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleConnection))]
    private async Task ToggleConnectionAsync()
    {
        ErrorMessage = null;

        // Disconnecting does not set IsBusy; the state change from the tunnel updates the screen.
        if (State == ConnectionState.Connected)
        {
            await _tunnel.DisconnectAsync();
            return;
        }

        if (SelectedServer is null)
        {
            ErrorMessage = Loc.Get("Home_Error_SelectServer");
            return;
        }

        // ZalmeRa tunnel mode needs administrator rights, so connecting is refused until the app
        // runs elevated.
        if (AppPrefs.Tunnel == TunnelMode.ZalmeRa && !ElevationHelper.IsElevated())
        {
            var choice = MessageBox.Show(
                Loc.Get("Home_Elevation_Message"),
                Loc.Get("Home_Elevation_Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // If the elevated relaunch starts, this instance shuts down; declining or a failed
            // relaunch leaves an error message instead.
            if (choice == MessageBoxResult.Yes && ElevationHelper.TryRelaunchElevated())
                Application.Current.Shutdown();
            else
                ErrorMessage = Loc.Get("Home_Error_NoAdmin");
            return;
        }

        // Captured before the await so a selection change during connecting does not affect which
        // item is marked connected.
        var server = SelectedServer;
        IsBusy = true;
        try
        {
            await _tunnel.ConnectAsync(server.Entry);
            // The subscription URL is stored only after a successful connect.
            if (_subUrl != null) AppPrefs.LastSubUrl = _subUrl;
            // Marks by object identity the item that was connected, unlike PopulateServers which
            // matches on identity key.
            foreach (var s in Servers) s.IsConnected = s == server;
            if (AppPrefs.ConnectSoundEnabled) SystemSounds.Asterisk.Play();
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Home_Error_ConnectFailed", ex.Message);
            Logger.Error("Connect failed", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Disabled while busy and in any state other than Disconnected or Connected.
    /// </summary>
    private bool CanToggleConnection() =>
        !IsBusy && State is ConnectionState.Disconnected or ConnectionState.Connected;

    /// <summary>
    /// Disconnects synchronously before clearing the session and cached account data, then raises
    /// LoggedOut; it does not unsubscribe from the tunnel, which DetachFromTunnel does.
    /// </summary>
    [RelayCommand]
    private void Logout()
    {
        _tunnel.DisconnectSync();
        SessionStore.Clear();
        AppPrefs.ClearAccountCaches();
        LoggedOut?.Invoke();
    }
}
