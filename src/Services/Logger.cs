using System.Diagnostics;

namespace ZalmeRa.App.Services;

/// <summary>
/// Writes through System.Diagnostics.Trace; Program adds a console listener when CC_DEBUG=1.
/// </summary>
public static class Logger
{
    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message}: {exception}");

    private static void Write(string level, string message) =>
        Trace.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {message}");
}
