/*
 * Provides the signed-in app shell, where checking a navigation radio button swaps the matching
 * view into ContentHost. The connect, servers and subscription views share one lazily created
 * HomeViewModel built from the session token. Settings uses its own view model. Sign-out from
 * either view model, or from the logout button, is raised through this control's LoggedOut event,
 * which also detaches the home view model from the tunnel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalmeRa.App.ViewModels;

namespace ZalmeRa.App.Views;

public partial class ShellView : UserControl
{
    /// <summary>
    /// Session token handed to every view model created here.
    /// </summary>
    private readonly string _token;

    private HomeView? _homeView;
    private ServersView? _serversView;
    private SubscriptionView? _subscriptionView;
    private SettingsView? _settingsView;

    public event System.Action? LoggedOut;

    public HomeViewModel? HomeViewModel { get; private set; }

    public ShellView(string token)
    {
        InitializeComponent();
        _token = token;
        VersionText.Text = "v" + Services.AppVersion.DisplayVersion;
        // Every sign-out path ends here; the next session gets a new shell and view model.
        LoggedOut += () => HomeViewModel?.DetachFromTunnel();
        ConnectNav.IsChecked = true;
        // Calling ShowConnect more than once is harmless, because the view model and view are each
        // created only once and then reused.
        ShowConnect();
    }

    private void Nav_Changed(object? sender, RoutedEventArgs e)
    {
        // Unchecking a button also reaches this handler, so only the newly checked button switches
        // the view.
        if (sender is not RadioButton rb || rb.IsChecked != true) return;
        if (rb == ConnectNav)       ShowConnect();
        else if (rb == ServersNav)  ShowServers();
        else if (rb == SubscriptionNav) ShowSubscription();
        else if (rb == SettingsNav) ShowSettings();
    }

    private void EnsureHomeViewModel()
    {
        // Built once per shell, so all three home views see the same state.
        if (HomeViewModel != null) return;
        HomeViewModel = new HomeViewModel(_token);
        HomeViewModel.LoggedOut += () => LoggedOut?.Invoke();
        // These requests only check a nav button and rely on its change handler to switch the
        // view.
        HomeViewModel.SettingsRequested += () => { SettingsNav.IsChecked = true; };
        HomeViewModel.ServersRequested += () =>
        {
            ServersNav.IsChecked = true;
        };
        // The load is started without being awaited and keeps running after this returns.
        HomeViewModel.LoadAsync();
    }

    private void ShowConnect()
    {
        EnsureHomeViewModel();
        _homeView ??= new HomeView { DataContext = HomeViewModel };
        ContentHost.Content = _homeView;
    }

    private void ShowServers()
    {
        EnsureHomeViewModel();
        _serversView ??= new ServersView { DataContext = HomeViewModel };
        ContentHost.Content = _serversView;
    }

    private void ShowSubscription()
    {
        EnsureHomeViewModel();
        _subscriptionView ??= new SubscriptionView { DataContext = HomeViewModel };
        ContentHost.Content = _subscriptionView;
    }

    private void ShowSettings()
    {
        // Created on the first visit and kept, so later visits keep the same settings state.
        if (_settingsView == null)
        {
            var vm = new SettingsViewModel(_token);
            vm.LoggedOut += () => LoggedOut?.Invoke();
            vm.BackRequested += () => { ConnectNav.IsChecked = true; };
            _settingsView = new SettingsView { DataContext = vm };
        }
        ContentHost.Content = _settingsView;
    }

    private async void InviteFriends_Click(object? sender, RoutedEventArgs e)
    {
        EnsureHomeViewModel();
        var link = HomeViewModel!.ReferralLink;
        var owner = TopLevel.GetTopLevel(this) as Window;

        // Without a link nothing is copied, and the notice appears only when a window owns this
        // view.
        if (string.IsNullOrEmpty(link))
        {
            if (owner != null)
                await MessageBox.ShowAsync(owner, "ZalmeRa", Services.Loc.Get("Shell_InviteFriends_NoLink"));
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null) await clipboard.SetTextAsync(link);
        if (owner != null)
            await MessageBox.ShowAsync(owner, "ZalmeRa", Services.Loc.Get("Shell_InviteFriends_Copied"));
    }

    private void Support_Click(object? sender, RoutedEventArgs e)
    {
        Services.UrlOpener.Open("https://t.me/SampleVpn_Support");
    }

    private void Website_Click(object? sender, RoutedEventArgs e)
    {
        Services.UrlOpener.Open("https://www.sample-vpn.example/");
    }

    private void ReportIssue_Click(object? sender, RoutedEventArgs e)
    {
        Services.UrlOpener.Open("https://t.me/SampleVpn_Bot?start=report");
    }

    private void Logout_Click(object? sender, RoutedEventArgs e)
    {
        // The tunnel is dropped and the stored session and caches are cleared before LoggedOut is
        // raised.
        Services.TunnelService.Instance.DisconnectSync();
        Services.SessionStore.Clear();
        Services.AppPrefs.ClearAccountCaches();
        LoggedOut?.Invoke();
    }
}
