using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalmeRa.App.Services;
using ZalmeRa.App.Views;

namespace ZalmeRa.App;

public partial class MainWindow : Window
{
    private bool _reallyClosing;
    private TrayIcon? _tray;

    public bool StartMinimized { get; set; }

    public MainWindow()
    {
        InitializeComponent();

        FlowDirection = ThemeManager.FlowDirection;
        ThemeManager.FlowDirectionChanged += fd => FlowDirection = fd;

        // Create the tray icon before any content is added.
        SetupTray();

        Opened += (_, _) =>
        {
            // Opened comes with every Show, so only the first one may hide (a restore would hide again).
            if (StartMinimized) { StartMinimized = false; Hide(); }
        };

        // Route to Login or Home based on whether a saved session exists.
        RouteOnStartup();
    }

    private void RouteOnStartup()
    {
        var existingToken = SessionStore.GetToken();
        if (existingToken is null)
        {
            ShowLogin();
            return;
        }
        // A stored token goes straight to Home without being checked first.
        ShowHome(existingToken);
    }

    private void ShowLogin()
    {
        var vm = new ViewModels.LoginViewModel();
        vm.LoggedIn += ShowHome;
        RootContent.Content = new LoginView { DataContext = vm };
    }

    private void ShowHome(string token)
    {
        var shell = new ShellView(token);
        shell.LoggedOut += ShowLogin;
        RootContent.Content = shell;

        // Auto-connect on launch if enabled. Delay slightly so the servers list has loaded.
        if (AppPrefs.AutoConnectOnBoot && shell.HomeViewModel is not null)
        {
            _ = TryAutoConnectAsync(shell.HomeViewModel);
        }

        // Once per new app version, show a concise "what's new" dialog.
        ShowChangelogIfJustUpdated();

        // Silent update check; if a newer build exists, raise a toast.
        _ = CheckForUpdateAndNotifyAsync();
    }

    private async void ShowChangelogIfJustUpdated()
    {
        var current = AppVersion.DisplayVersion;
        var seen = AppPrefs.LastSeenVersion;
        if (seen == current) return;

        // Recorded before the dialog, so it appears at most once per version even if it is
        // dismissed early or throws.
        AppPrefs.LastSeenVersion = current;

        // Skip the dialog on a fresh install (seen was empty) — only announce updates.
        if (string.IsNullOrEmpty(seen)) return;

        var title = Loc.Get("Changelog_Title");
        var body = Loc.Format("Changelog_Body", current);
        await MessageBox.ShowAsync(this, title, body);
    }

    /// <summary>
    /// Failures are only logged, and nothing is shown when no newer build is found.
    /// </summary>
    private static async Task CheckForUpdateAndNotifyAsync()
    {
        try
        {
            var latest = await UpdateChecker.CheckAsync();
            if (latest is null) return;
            NotificationService.Show(
                "ZalmeRa",
                Loc.Format("Notification_UpdateAvailable", latest.VersionName));
        }
        catch (Exception ex) { Logger.Warn($"CheckForUpdateAndNotifyAsync failed: {ex.Message}"); }
    }

    private static async Task TryAutoConnectAsync(ViewModels.HomeViewModel homeVm)
    {
        await Task.Delay(1500);
        // Skips when no server is selected yet or the user already started a connection during the
        // delay.
        if (homeVm.SelectedServer is not null && homeVm.State == ConnectionState.Disconnected)
            await homeVm.ToggleConnectionCommand.ExecuteAsync(null);
    }

    private void SetupTray()
    {
        // Build tray icon + native menu. Failures here shouldn't take the whole
        // app down.
        try
        {
            var openItem = new NativeMenuItem(Loc.Get("Tray_Open"));
            openItem.Click += (_, _) => RestoreFromTray();

            var exitItem = new NativeMenuItem(Loc.Get("Tray_Exit"));
            exitItem.Click += (_, _) =>
            {
                // Lets OnClosing pass this close through even while connected.
                _reallyClosing = true;
                Close();
            };

            _tray = new TrayIcon
            {
                ToolTipText = "ZalmeRa",
                Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(
                    new Uri("avares://zalmera/Resources/Images/icon.png"))),
                Menu = new NativeMenu { openItem, exitItem },
            };
            _tray.IsVisible = true;
            _tray.Clicked += (_, _) => RestoreFromTray();
        }
        catch (Exception ex)
        {
            Logger.Warn($"Tray icon unavailable: {ex.Message}");
            // A null tray also turns off hide-on-close in OnClosing, so the window can never
            // disappear with no way back.
            _tray = null;
        }
    }

    public void RestoreFromTray()
    {
        Show();
        // Show alone leaves a minimized window minimized.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Intercept user-driven close (titlebar X / Cmd+W / Cmd+Q) while connected and hide instead,
        // so the VPN tunnel keeps running. The tray menu's exit item always closes.
        if (!_reallyClosing && _tray is not null
            && TunnelService.Instance.State == ConnectionState.Connected
            && !e.IsProgrammatic)
        {
            // Cancelling happens only while a tray icon exists, so a hidden window can always be
            // restored; without the tray, closing exits the app even when connected.
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _tray?.Dispose();
        base.OnClosed(e);
    }

    private void LanguageToggle_Click(object sender, RoutedEventArgs e)
    {
        // Any stored value other than "en" switches to English.
        var newLang = AppPrefs.Language == "en" ? "fa" : "en";
        AppPrefs.Language = newLang;
        ThemeManager.ApplyLanguage(newLang);
    }

    private void ThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        // Reads the actual variant so the toggle flips what is on screen; with no Application it
        // assumes Dark and switches to Light.
        var current = Avalonia.Application.Current?.ActualThemeVariant
                      ?? Avalonia.Styling.ThemeVariant.Dark;
        var newMode = current == Avalonia.Styling.ThemeVariant.Dark
            ? ThemeMode.Light
            : ThemeMode.Dark;
        AppPrefs.Theme = newMode;
        ThemeManager.ApplyTheme(newMode);
    }
}
