/*
 * Times a TCP connect to each server's host and port, with at most 16 connects in flight, because
 * every entry's task must take a slot in one shared semaphore first. The results come back in the
 * order of the input entries. A refused or timed-out connect gives false and -1. Any other
 * exception propagates out of PingServersAsync.
 */
using System.Diagnostics;
using System.Net.Sockets;
using ZalmeRa.App.Models;

namespace ZalmeRa.App.Services;

/// <summary>Measures the TCP handshake time to each server, several at once.</summary>
public static class PingService
{
    private const int Parallelism = 16;

    public static async Task<List<PingResult>> PingServersAsync(IEnumerable<ServerEntry> entries, int timeoutMs)
    {
        using var gate = new SemaphoreSlim(Parallelism);
        var tasks = entries.Select(async entry =>
        {
            await gate.WaitAsync();
            try { return await PingAsync(entry, timeoutMs); }
            finally { gate.Release(); }
        });
        return (await Task.WhenAll(tasks)).ToList();
    }

    private static async Task<PingResult> PingAsync(ServerEntry entry, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        using var client = new TcpClient();
        // The stopwatch starts only after the semaphore slot is taken, so time spent queued is not
        // counted.
        var sw = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(entry.Host, entry.Port, cts.Token);
            // Clamped so that a sub-millisecond connect reads as 1 ms, not 0; for example, 0.4 ms
            // elapsed gives 1.
            return new PingResult(entry.Tag, true, Math.Max(1, sw.ElapsedMilliseconds));
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return new PingResult(entry.Tag, false, -1);
        }
    }
}
