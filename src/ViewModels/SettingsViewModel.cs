/*
 * Backs a settings screen. The constructor fills each toggle's backing field directly from
 * AppPrefs and AutoStartService, so no change hooks run and nothing is written back at startup.
 * After that, each toggle change runs its partial On...Changed hook, which saves the new value at
 * once. Commands validate and save the proxy port, change the PIN through ApiClient using the
 * stored token, check for and install updates, and log out. Navigation is left to the host, which
 * listens to the BackRequested and LoggedOut events.
 */
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalmeRa.App.Models;
using ZalmeRa.App.Services;

namespace ZalmeRa.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Session token, used only when sending the PIN change to ApiClient.
    /// </summary>
    private readonly string _token;

    [ObservableProperty]
    private bool _autoStartEnabled;

    [ObservableProperty]
    private bool _autoConnectOnBoot;

    [ObservableProperty]
    private bool _killSwitch;

    [ObservableProperty]
    private bool _appLockEnabled;

    [ObservableProperty]
    private bool _connectSoundEnabled;

    [ObservableProperty]
    private bool _tunnelModeIsTun;

    [ObservableProperty]
    private bool _windowsHelloAvailable;

    [ObservableProperty]
    private string _proxyPortText;

    [ObservableProperty]
    private string? _proxyPortMessage;

    /// <summary>
    /// Built from the saved port, not from ProxyPortText, so it changes only after SaveProxyPort
    /// raises its change notification.
    /// </summary>
    public string ProxyAddressText => $"127.0.0.1:{AppPrefs.ProxyPort}";

    [ObservableProperty]
    private string _oldPin = "";

    [ObservableProperty]
    private string _newPin = "";

    [ObservableProperty]
    private string _confirmNewPin = "";

    [ObservableProperty]
    private string? _changePinMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _updateMessage;

    [ObservableProperty]
    private AppVersionInfo? _availableUpdate;

    public event Action? LoggedOut;
    public event Action? BackRequested;

    public SettingsViewModel(string token)
    {
        _token = token;
        _autoStartEnabled = AutoStartService.IsEnabled();
        _autoConnectOnBoot = AppPrefs.AutoConnectOnBoot;
        _killSwitch = AppPrefs.KillSwitch;
        _appLockEnabled = AppPrefs.AppLockEnabled;
        _connectSoundEnabled = AppPrefs.ConnectSoundEnabled;
        _tunnelModeIsTun = AppPrefs.Tunnel == TunnelMode.Tun;
        _proxyPortText = AppPrefs.ProxyPort.ToString();
        // Not awaited, so WindowsHelloAvailable starts false and is set later. If Hello turns out
        // to be missing, app lock may be switched off after construction.
        _ = CheckWindowsHelloAvailabilityAsync();
    }

    [RelayCommand]
    private void Back()
    {
        BackRequested?.Invoke();
    }

    [RelayCommand]
    private void SaveProxyPort()
    {
        // Clears any earlier result so an old message does not remain if this attempt fails.
        ProxyPortMessage = null;
        // Accepts 1024 to 65535 inclusive. For example, "8080" is saved, while "80" or "abc" shows
        // the invalid message and keeps the previous port.
        if (!int.TryParse(ProxyPortText, out var port) || port < 1024 || port > 65535)
        {
            ProxyPortMessage = Loc.Get("Settings_ProxyPortInvalid");
            return;
        }

        AppPrefs.ProxyPort = port;
        OnPropertyChanged(nameof(ProxyAddressText));
        ProxyPortMessage = Loc.Get("Settings_ProxyPortSaved");
    }

    private async Task CheckWindowsHelloAvailabilityAsync()
    {
        WindowsHelloAvailable = await WindowsHelloService.IsAvailableAsync();
        // Setting AppLockEnabled to false also runs OnAppLockEnabledChanged, which writes the same
        // value to AppPrefs.
        if (!WindowsHelloAvailable && AppLockEnabled)
        {
            AppLockEnabled = false;
            AppPrefs.AppLockEnabled = false;
        }
    }

    [RelayCommand]
    private async Task ChangePinAsync()
    {
        ChangePinMessage = null;

        // Both PINs must be exactly six digit characters. ConfirmNewPin is only checked against
        // NewPin below.
        if (OldPin.Length != 6 || NewPin.Length != 6 ||
            !OldPin.All(char.IsDigit) || !NewPin.All(char.IsDigit))
        {
            ChangePinMessage = Loc.Get("Settings_Error_PinFormat");
            return;
        }

        if (NewPin != ConfirmNewPin)
        {
            ChangePinMessage = Loc.Get("Settings_Error_PinMismatch");
            return;
        }

        // The finally block clears IsBusy even if ApiClient throws.
        IsBusy = true;
        try
        {
            var result = await ApiClient.ChangePinAsync(_token, OldPin, NewPin);
            switch (result)
            {
                case ChangePinResult.Success:
                    ChangePinMessage = Loc.Get("Settings_Success_PinChanged");
                    // Fields are cleared only on success, so after a failure the user can correct
                    // and retry without retyping.
                    OldPin = "";
                    NewPin = "";
                    ConfirmNewPin = "";
                    break;
                case ChangePinResult.Locked locked:
                    // Converts the server's lockout time from seconds to minutes for the message.
                    ChangePinMessage = Loc.Format("Settings_Error_Locked", locked.RetryAfterSeconds / 60);
                    break;
                case ChangePinResult.Invalid invalid:
                    ChangePinMessage = invalid.Message;
                    break;
                case ChangePinResult.NetworkError network:
                    ChangePinMessage = Loc.Format("Settings_Error_Network", network.Message);
                    break;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CheckForUpdateAsync()
    {
        UpdateMessage = Loc.Get("Settings_CheckingUpdate");
        var update = await UpdateChecker.CheckAsync();
        // A null result means no update. OpenDownloadPage and InstallUpdateAsync both do nothing
        // while this is null.
        AvailableUpdate = update;
        UpdateMessage = update != null
            ? Loc.Format("Settings_UpdateAvailable", update.VersionName)
            : Loc.Get("Settings_UpToDate");
    }

    [RelayCommand]
    private void OpenDownloadPage()
    {
        if (AvailableUpdate == null)
        {
            return;
        }

        UrlOpener.Open(AvailableUpdate.DownloadUrl);
    }

    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        if (AvailableUpdate == null)
        {
            return;
        }

        IsBusy = true;
        UpdateMessage = Loc.Get("Settings_DownloadingUpdate");
        try
        {
            // If this fails, the app shows the failure message and keeps running.
            var success = await AppUpdater.DownloadAndLaunchInstallerAsync(AvailableUpdate.DownloadUrl);
            if (!success)
            {
                UpdateMessage = Loc.Get("Settings_UpdateInstallFailed");
                return;
            }

            UpdateMessage = Loc.Get("Settings_InstallingUpdate");
            // Keeps the installing message on screen for 1.5 seconds, then closes the tunnel
            // before the desktop lifetime shuts the app down. Without a classic desktop lifetime,
            // no shutdown happens.
            await Task.Delay(1500);
            TunnelService.Instance.DisconnectSync();
            (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Logout()
    {
        // Closes the tunnel before clearing the session and account caches, then notifies the host
        // last.
        TunnelService.Instance.DisconnectSync();
        SessionStore.Clear();
        AppPrefs.ClearAccountCaches();
        LoggedOut?.Invoke();
    }

    /// <summary>
    /// These hooks run only for changes made after construction, because the constructor sets the
    /// fields directly.
    /// </summary>
    partial void OnAutoStartEnabledChanged(bool value)
    {
        AutoStartService.SetEnabled(value);
    }

    partial void OnAutoConnectOnBootChanged(bool value)
    {
        AppPrefs.AutoConnectOnBoot = value;
    }

    partial void OnKillSwitchChanged(bool value)
    {
        AppPrefs.KillSwitch = value;
    }

    partial void OnAppLockEnabledChanged(bool value)
    {
        // Enabling while Hello is unavailable sets the value back to false. That runs this hook
        // again with false, which saves false. The error is shown in the PIN message area.
        if (value && !WindowsHelloAvailable)
        {
            AppLockEnabled = false;
            ChangePinMessage = Loc.Get("Settings_WindowsHello_Unavailable");
            return;
        }

        AppPrefs.AppLockEnabled = value;
    }

    partial void OnConnectSoundEnabledChanged(bool value)
    {
        AppPrefs.ConnectSoundEnabled = value;
    }

    partial void OnTunnelModeIsTunChanged(bool value)
    {
        // A false value selects proxy mode.
        AppPrefs.Tunnel = value ? TunnelMode.Tun : TunnelMode.Proxy;
    }
}
