/*
 * Supplies value converters for XAML bindings and starts the desktop app. PingColorConverter turns
 * a ping time in milliseconds into a brush in one of three bands, and Conv wraps small lambdas as
 * one-way converters. On desktop startup, App applies the theme and creates the main window. It
 * then lets a second launch restore that window, starts tunnel cleanup, and disconnects the VPN on
 * exit. SIGTERM, SIGINT and SIGHUP are routed into the same orderly shutdown.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using ZalmeRa.App.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia.Media;

namespace ZalmeRa.App;

// PingMs → Signalbalken-Farbe (alle Controls, ein Ort).
// Schwellen: 150/400 ms.
public sealed class PingColorConverter : IValueConverter
{
    /// <summary>
    /// Shared instance so XAML can reference a single converter statically.
    /// </summary>
    public static readonly PingColorConverter Instance = new();
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed long counts as a ping; null, int or any other type becomes -1 and gets
        // gray. Example: 149 falls in the first band, 150 in the second, 400 in the third.
        var ms = value is long l ? l : -1L;
        if (ms < 0) return Brushes.Gray;
        if (ms < 150) return new SolidColorBrush(Color.Parse("#FF00E676"), 1);
        if (ms < 400) return new SolidColorBrush(Color.Parse("#FFFFC107"), 1);
        return new SolidColorBrush(Color.Parse("#FFFF4757"), 1);
    }
    /// <summary>
    /// Converts one way only; a two-way binding would throw here.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

// Schlanke Binder-Konverter für Border/Ellipse (ein Ort).
public static class Conv
{
    private static readonly IBrush Accent =
        new SolidColorBrush(Color.Parse("#FF00D2FF"), 1);
    /// <summary>
    /// Adapts a delegate to IValueConverter; ConvertBack throws, so only one-way bindings work.
    /// </summary>
    private sealed class FuncValue(Func<object?, object?> f) : IValueConverter
    {
        public object? Convert(object? value, Type t, object? p, CultureInfo c) => f(value);
        public object? ConvertBack(object? value, Type t, object? p, CultureInfo c)
            => throw new NotSupportedException();
    }
    private sealed class FuncMulti(Func<IList<object?>, object?> f) : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type t, object? p, CultureInfo c)
            => f(values);
    }
    public static readonly IMultiValueConverter CountryCity = new FuncMulti(
        v => { var co = v.Count > 0 ? v[0] as string : null;
               var ci = v.Count > 1 ? v[1] as string : null;
               return string.IsNullOrEmpty(ci) ? co : $"{co} · {ci}"; });

    /// <summary>
    /// Only a boxed true selects the accent; false, null or any other value is transparent.
    /// </summary>
    public static readonly IValueConverter SelectedFill =
        new FuncValue(v => v is true ? Accent : Brushes.Transparent);
    public static readonly IValueConverter ConnectedDot =
        new FuncValue(v => v is true
            ? new SolidColorBrush(Color.Parse("#FF00E676"), 1)
            : Brushes.Transparent);
}

public partial class App : Application
{
    // Signal-Prozess-Registrierungen am Leben halten, sonst kollektiert der GC sie.
    private static readonly List<IDisposable> PosixSignalRegistrations = new();

    /// <summary>
    /// The cast assumes Application.Current is this App and is set, so it must not be used before
    /// startup.
    /// </summary>
    public static new App Current => (App)Application.Current!;
    public MainWindow? MainWindow { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        ThemeManager.Apply();   // einmalig: Theme-Token → Avalonia-Brushes
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args may be null, and == true treats that as not minimized.
            var startMinimized = desktop.Args?.Contains("--minimized") == true;
            var window = new MainWindow();
            desktop.MainWindow = window;
            MainWindow = window;

            // Zweitstart zeigt das Fenster.
            SingleInstance.ShowRequested += () =>
                Avalonia.Threading.Dispatcher.UIThread.Post(window.RestoreFromTray);

            // Crash-Recovery: tot/fremd gebliebene Tunnel stillschweigend aufräumen.
            TunnelService.SelfHealAsync();

            // Beim Beenden die VPN-Verbindung sauber trennen.
            desktop.Exit += (_, _) =>
            {
                // Errors are swallowed so a failing disconnect cannot break the exit path.
                try { TunnelService.Instance.DisconnectSync(); } catch { }
            };

            // Signalverhalten angleichen: SIGTERM/SIGINT/SIGHUP beenden die App
            // ebenfalls mit sauberem Verbindungsabbau, ohne Prozessabsturz.
            PosixSignalRegistrations.Add(PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
            {
                // Cancelling the default termination keeps the process alive, so Shutdown can run
                // the Exit handler that disconnects.
                ctx.Cancel = true;
                // Signal callbacks do not run on the UI thread, so shutdown is posted to the
                // dispatcher.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
            }));
            PosixSignalRegistrations.Add(PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx =>
            {
                ctx.Cancel = true;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
            }));
            PosixSignalRegistrations.Add(PosixSignalRegistration.Create(PosixSignal.SIGHUP, ctx =>
            {
                ctx.Cancel = true;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
            }));
            window.StartMinimized = startMinimized;   // ohne X11-Hiddenflash
        }
        // The base call comes after desktop.MainWindow is assigned.
        base.OnFrameworkInitializationCompleted();
    }
}
