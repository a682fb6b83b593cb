/*
 * Starts the WPF application: it applies the theme, then lets only the first process holding the
 * named mutex continue, while any later one shows a notice and shuts down. The owner installs
 * exception logging for UI and domain errors and starts tunnel self-healing before base startup;
 * on exit it disconnects the tunnel and releases the mutex.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ZalmeRa.App.Services;
using MessageBox = System.Windows.MessageBox;

namespace ZalmeRa.App;

public partial class App : System.Windows.Application
{
    private static Mutex? _singleInstanceMutex;
    public const string SingleInstanceMutexName = "ZalmeRa_SingleInstance_8f3a1c";

    protected override void OnStartup(StartupEventArgs e)
    {
        ThemeManager.Apply();

        // Passing true requests ownership; isOwner is false when another process already holds
        // this name.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool isOwner);
        if (!isOwner)
        {
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            MessageBox.Show(
                Loc.Get("Tray_AlreadyRunning"),
                "ZalmeRa",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            Logger.Error("Unhandled UI exception", args.Exception);
            MessageBox.Show(
                Loc.Format("App_UnhandledError", args.Exception.Message),
                "ZalmeRa",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box.
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Logger.Error("Unhandled domain exception", args.ExceptionObject as Exception);

        TunnelService.SelfHealAsync();

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try { TunnelService.Instance.DisconnectSync(); } catch { /* last-resort fail-safe */ }
        // Null on the non-owner path, so release happens only for the running instance.
        _singleInstanceMutex?.ReleaseMutex();
        base.OnExit(e);
    }
}
