/*
 * Starts the app as a single instance: a second launch signals the running instance and exits with
 * 0; otherwise it wires up debug tracing and exception logging, then runs Avalonia with the
 * classic desktop lifetime.
 */
using System;
using Avalonia;
using ZalmeRa.App.Services;

namespace ZalmeRa.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (!SingleInstance.TryBecomePrimary())
        {
            SingleInstance.SignalPrimary();
            return 0;
        }

        // Only the exact value "1" adds a console listener, which makes Trace output, including
        // Avalonia's LogToTrace logging, visible on the console.
        if (Environment.GetEnvironmentVariable("CC_DEBUG") == "1")
        {
            System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener());
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Logger.Error("Unhandled domain exception", e.ExceptionObject as Exception);

        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
