/*
 * Starts and stops one xray child process at a time. StartAsync first stops any running one,
 * writes a config that puts the server's outbound first (xray's default route), then launches xray
 * and polls both local ports until they accept connections. The last 20 output lines go into the
 * error if xray exits or times out. StopAsync and KillOrphanedProcess share the pid file: it is
 * written after a start and deleted on every stop or orphan check.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalmeRa.App.Models;

namespace ZalmeRa.App.Services;

/// <summary>
/// Runs the xray core for one server: a SOCKS inbound on 127.0.0.1:10808 (for cc-tun) and an
/// HTTP inbound on the proxy port from Settings, the server's outbound first and a direct one.
/// A pid file lets a later start end an xray that a crashed instance left behind.
/// </summary>
public sealed class XrayProcessManager
{
    public const int SocksPort = 10808;

    private static readonly string ConfigPath = Path.Combine(AppPrefs.Dir, "xray-config.json");
    private static readonly string PidPath = Path.Combine(AppPrefs.Dir, "xray.pid");

    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);

    private Process? _process;

    /// <summary>The HTTP proxy port that the user saved in Settings.</summary>
    public static int HttpPort => AppPrefs.ProxyPort;

    public async Task StartAsync(ServerEntry server)
    {
        // Stopping first keeps at most one xray per manager, which matters because both ports are
        // fixed.
        await StopAsync();
        Directory.CreateDirectory(AppPrefs.Dir);
        // DeepClone keeps the "tag" write from changing the entry's own outbound object.
        var outbound = server.Outbound.DeepClone().AsObject();
        outbound["tag"] = "proxy";
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(
                Inbound("socks-in", "socks", SocksPort, new JsonObject { ["udp"] = true }),
                Inbound("http-in", "http", HttpPort, new JsonObject())),
            ["outbounds"] = new JsonArray(outbound,
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" }),
        };
        await File.WriteAllTextAsync(ConfigPath, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        // The output handlers run on reader threads, so the shared buffer is a concurrent queue
        // trimmed to the newest 20 lines.
        var output = new ConcurrentQueue<string>();
        var psi = new ProcessStartInfo(BinPaths.Resolve("xray"))
        {
            ArgumentList = { "run", "-c", ConfigPath },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var p = new Process { StartInfo = psi };
        void OnLine(string? line)
        {
            if (line is null) return;
            Logger.Info("xray: " + line);
            output.Enqueue(line);
            while (output.Count > 20) output.TryDequeue(out _);
        }
        p.OutputDataReceived += (_, e) => OnLine(e.Data);
        p.ErrorDataReceived += (_, e) => OnLine(e.Data);
        // A missing binary (BinPaths gives a path that does not exist) surfaces here as
        // Win32Exception.
        try { p.Start(); }
        catch (System.ComponentModel.Win32Exception ex)
        {
            p.Dispose();
            throw new InvalidOperationException($"xray could not be started: {ex.Message}", ex);
        }
        // The async line readers must be started after Start. Without them the output events never
        // fire and no lines reach the buffer.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _process = p;
        await File.WriteAllTextAsync(PidPath, p.Id.ToString());

        var deadline = DateTime.UtcNow + StartTimeout;
        // Checks once every 100 ms and gives up after 15 s. Both the SOCKS and the HTTP port must
        // accept before the start counts as done.
        while (!(await AcceptsAsync(SocksPort) && await AcceptsAsync(HttpPort)))
        {
            if (p.HasExited || DateTime.UtcNow > deadline)
            {
                var exited = p.HasExited;
                if (exited) p.WaitForExit();   // lets the output readers finish
                // This also clears _process and deletes the pid file, so a failed start leaves
                // nothing behind.
                await StopAsync();
                var detail = string.Join("\n", output);
                throw new InvalidOperationException(
                    (exited ? "xray exited at start" : "xray did not start listening")
                    + (detail.Length > 0 ? ":\n" + detail : ""));
            }
            await Task.Delay(100);
        }
    }

    public async Task StopAsync()
    {
        // _process is taken and cleared before any await, so a second call returns at once.
        var p = _process;
        _process = null;
        if (p is null) return;
        try
        {
            if (!p.HasExited)
            {
                p.Kill(entireProcessTree: true);
                await p.WaitForExitAsync();
            }
        }
        finally
        {
            p.Dispose();
            // In finally, so the pid file goes even when Kill or the wait throws.
            TryDelete(PidPath);
        }
    }

    /// <summary>
    /// Ends the xray named in the pid file when it is still running with our config; a pid that
    /// now belongs to another program is left alone.
    /// </summary>
    public static void KillOrphanedProcess()
    {
        if (!File.Exists(PidPath)) return;
        try
        {
            // /proc/<pid>/cmdline is NUL-separated, so this matches ConfigPath only as a whole
            // argument. A reused pid running anything else fails the check.
            if (int.TryParse(File.ReadAllText(PidPath).Trim(), out var pid)
                && File.Exists($"/proc/{pid}/cmdline")
                && File.ReadAllText($"/proc/{pid}/cmdline").Split('\0').Contains(ConfigPath))
            {
                using var orphan = Process.GetProcessById(pid);
                orphan.Kill(entireProcessTree: true);
                orphan.WaitForExit(5000);
                Logger.Info($"Ended an orphaned xray (pid {pid})");
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException
                                       or System.ComponentModel.Win32Exception)
        {
            Logger.Warn("KillOrphanedProcess: " + ex.Message);
        }
        // The pid file is deleted whether or not a process was found or ended.
        TryDelete(PidPath);
    }

    private static JsonObject Inbound(string tag, string protocol, int port, JsonObject settings) => new()
    {
        ["tag"] = tag,
        ["listen"] = "127.0.0.1",
        ["port"] = port,
        ["protocol"] = protocol,
        ["settings"] = settings,
    };

    /// <summary>
    /// One connect attempt; a refused connection means xray is not listening yet.
    /// </summary>
    private static async Task<bool> AcceptsAsync(int port)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        // Only IOException is swallowed; other errors still propagate.
        try { File.Delete(path); } catch (IOException) { }
    }
}
