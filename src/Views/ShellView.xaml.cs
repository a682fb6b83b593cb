/*
 * Hosts the signed-in shell, where four toggle nav buttons swap a cached page into ContentHost.
 * Connect, Servers and Subscription share one lazily created HomeViewModel built from the session
 * token, while Settings gets its own SettingsViewModel. Requests from the view models to open
 * Servers, open Settings or go back are carried out by checking the matching nav button, so
 * navigation runs through the Checked handlers. Logout from either view model or from the shell's
 * own button is raised as the one LoggedOut event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZalmeRa.App.Services;
using ZalmeRa.App.ViewModels;

namespace ZalmeRa.App.Views;

public partial class ShellView : UserControl
{
    private readonly string _token;

    /// <summary>
    /// Each page is created on its first visit and then reused, so its state survives tab switches.
    /// </summary>
    private HomeView? _homeView;
    private ServersView? _serversView;
    private SubscriptionView? _subscriptionView;
    private SettingsView? _settingsView;

    public HomeViewModel? HomeViewModel { get; private set; }

    public event Action? LoggedOut;

    public ShellView(string token)
    {
        InitializeComponent();
        _token = token;
        // This handler is added before any outside subscriber, so the tunnel detach runs first on
        // every logout.
        LoggedOut += () => HomeViewModel?.DetachFromTunnel();

        VersionStatusText.Inlines.Add(new System.Windows.Documents.Run("v" + AppVersion.DisplayVersion + " • "));
        var statusRun = new System.Windows.Documents.Run();
        statusRun.SetResourceReference(System.Windows.Documents.Run.TextProperty, "Shell_Status_Online");
        statusRun.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "SuccessBrush");
        VersionStatusText.Inlines.Add(statusRun);

        // ShowConnect reuses cached objects, so a second call through the Checked handler only
        // sets the same content again.
        ConnectNavButton.IsChecked = true;
        ShowConnect();
    }

    private void ConnectNavButton_Checked(object sender, RoutedEventArgs e) => ShowConnect();
    private void ServersNavButton_Checked(object sender, RoutedEventArgs e) => ShowServers();
    private void SubscriptionNavButton_Checked(object sender, RoutedEventArgs e) => ShowSubscription();
    private void SettingsNavButton_Checked(object sender, RoutedEventArgs e) => ShowSettings();

    private void EnsureHomeViewModel()
    {
        // Every page path except Settings calls this first, and this guard keeps it to one view
        // model and one load per shell.
        if (HomeViewModel != null) return;
        HomeViewModel = new HomeViewModel(_token);
        HomeViewModel.LoggedOut += () => LoggedOut?.Invoke();
        HomeViewModel.SettingsRequested += () => SettingsNavButton.IsChecked = true;
        HomeViewModel.ServersRequested += () => ServersNavButton.IsChecked = true;
        // The load is not awaited, so the page shows at once and fills in when loading finishes.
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
        if (_settingsView == null)
        {
            // Settings keeps its own view model, so it does not create the home view model or
            // start its load.
            var vm = new SettingsViewModel(_token);
            vm.LoggedOut += () => LoggedOut?.Invoke();
            // Checking the Connect button reaches ShowConnect through its Checked handler.
            vm.BackRequested += () => ConnectNavButton.IsChecked = true;
            _settingsView = new SettingsView { DataContext = vm };
        }
        ContentHost.Content = _settingsView;
    }

    private void InviteFriends_Click(object sender, RoutedEventArgs e)
    {
        EnsureHomeViewModel();
        // HomeViewModel is assigned by the call above, and a null or empty link shows a notice
        // instead of copying.
        var link = HomeViewModel!.ReferralLink;
        if (string.IsNullOrEmpty(link))
        {
            MessageBox.Show(
                Loc.Get("Shell_InviteFriends_NoLink"),
                "ZalmeRa",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        System.Windows.Clipboard.SetText(link);
        MessageBox.Show(
            Loc.Get("Shell_InviteFriends_Copied"),
            "ZalmeRa",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void Support_Click(object sender, RoutedEventArgs e)
        => UrlOpener.Open("https://t.me/example_support_channel");

    private void Website_Click(object sender, RoutedEventArgs e)
        => UrlOpener.Open("https://www.provider.example/");

    private void ReportIssue_Click(object sender, RoutedEventArgs e)
        => UrlOpener.Open("https://t.me/example_helper_bot?start=report");

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // The tunnel is closed synchronously before the session and caches are cleared, and only
        // then is LoggedOut raised.
        TunnelService.Instance.DisconnectSync();
        SessionStore.Clear();
        AppPrefs.ClearAccountCaches();

        LoggedOut?.Invoke();
    }
}
