using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ZalmeRa.App.Models;

namespace ZalmeRa.App.Services;

/// <summary>
/// Drives the connection: starts xray, then either points the system proxy at
/// its HTTP inbound (Proxy mode) or launches the elevated `cc-tun` helper that
/// sets up the tun device (Tun mode).
/// </summary>
public sealed class TunnelService
{
    public static TunnelService Instance { get; } = new();

    public const string TunAdapterName = "cctun0";

    private Process? _helper;

    private TunnelService()
    {
    }

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint geteuid();
    /// <summary>
    /// Either check counts. The effective uid is 0 under sudo even when the user name is different.
    /// </summary>
    private static bool IsRoot() => Environment.UserName == "root" || geteuid() == 0;

    public static Task SelfHealAsync()
    {
        // Cleans up after a previous instance that crashed: an orphaned xray
        // and a system proxy still pointing at it.
        try { XrayProcessManager.KillOrphanedProcess(); SystemProxy.Disable(); }
        catch (Exception ex) { Logger.Warn("TunnelService.SelfHealAsync: " + ex.Message); }
        return Task.CompletedTask;
    }

    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
    public ServerEntry? CurrentServer { get; private set; }
    public event Action<ConnectionState>? StateChanged;

    private readonly XrayProcessManager _xray = new();

    private void SetState(ConnectionState s)
    {
        State = s;
        StateChanged?.Invoke(s);
    }

    public async Task ConnectAsync(ServerEntry server)
    {
        // Requests made mid-transition are ignored. A live connection is torn down before the new
        // one starts.
        if (State == ConnectionState.Connecting || State == ConnectionState.Disconnecting)
            return;
        if (State == ConnectionState.Connected)
            await DisconnectAsync();

        SetState(ConnectionState.Connecting);
        try
        {
            await _xray.StartAsync(server);
            if (AppPrefs.Tunnel == TunnelMode.Proxy)
                SystemProxy.Enable("127.0.0.1", XrayProcessManager.HttpPort);
            else
                await StartTunAsync(server);

            CurrentServer = server;
            // The tag is stored only after xray and the proxy or tun are up.
            AppPrefs.LastPreferredTag = server.Tag;
            SetState(ConnectionState.Connected);
            Logger.Info($"Connected via {server.Protocol} {server.Host}:{server.Port} ({AppPrefs.Tunnel})");
        }
        catch
        {
            // Best-effort full stop (proxy + helper + xray) — each step
            // guarded so one failure can't block the rest.
            await TeardownBestEffortAsync();
            SetState(ConnectionState.Disconnected);
            // State returns to Disconnected before the rethrow, so observers never stay stuck in
            // Connecting.
            throw;
        }
    }

    public async Task DisconnectAsync()
    {
        if (State == ConnectionState.Disconnected) return;
        SetState(ConnectionState.Disconnecting);
        await TeardownBestEffortAsync();
        CurrentServer = null;
        SetState(ConnectionState.Disconnected);
        Logger.Info("Disconnected");
    }

    /// <summary>
    /// Blocks until disconnected. The work runs off the caller's synchronization context, so a
    /// call from the UI thread can't deadlock on the awaits inside.
    /// </summary>
    public void DisconnectSync() => Task.Run(DisconnectAsync).GetAwaiter().GetResult();

    private async Task TeardownBestEffortAsync()
    {
        try { SystemProxy.Disable(); } catch (Exception ex) { Logger.Warn("teardown SystemProxy: " + ex.Message); }
        try { await StopTunAsync(); }     // idempotent no-op in Proxy mode
        catch (Exception ex) { Logger.Warn("teardown Tun: " + ex.Message); }
        try { await _xray.StopAsync(); } catch (Exception ex) { Logger.Warn("teardown Xray: " + ex.Message); }
    }

    private async Task StartTunAsync(ServerEntry server)
    {
        string helperPath = BinPaths.Resolve("cc-tun");
        // Both binaries must exist, though only the helper's path goes into the exception.
        if (!File.Exists(helperPath) || !File.Exists(BinPaths.Resolve("tun2socks")))
            throw new FileNotFoundException(Loc.Get("Tun2socks_NotFound"), helperPath);

        // The relay must route to a literal IPv4 — a hostname would loop
        // through the tun device.
        string serverIp = await ResolveToIpAsync(server.Host);

        // The helper keeps running until "stop" arrives on stdin.
        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (IsRoot())
        {
            // Already root: run the helper directly instead of through pkexec.
            psi.FileName = helperPath;
        }
        else
        {
            psi.FileName = "pkexec";
            psi.ArgumentList.Add(helperPath);
        }
        psi.ArgumentList.Add("run");
        psi.ArgumentList.Add(serverIp);
        psi.ArgumentList.Add(XrayProcessManager.SocksPort.ToString());

        // cc-tun prints READY on stdout once the tun device is up; the last
        // lines of its output are kept for the error message on failure.
        var recent = new ConcurrentQueue<string>();
        void Remember(string line)
        {
            // Only the last 20 lines are kept for the failure message.
            recent.Enqueue(line);
            while (recent.Count > 20) recent.TryDequeue(out _);
        }

        // Continuations run asynchronously so the awaiting code doesn't run on the process output
        // thread.
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        Process p;
        try
        {
            p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            p.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                Logger.Info("cc-tun: " + e.Data);
                if (e.Data.Trim() == "READY") ready.TrySetResult(true);
                else Remember(e.Data);
            };
            p.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null) { Logger.Warn("cc-tun: " + e.Data); Remember(e.Data); }
            };
            // An exit before READY resolves false. TrySetResult makes whichever signal comes
            // second a no-op.
            p.Exited += (_, _) => ready.TrySetResult(false);
            if (!p.Start()) throw new InvalidOperationException(Loc.Get("Tun2socks_StartFailed"));
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A launch failure such as a missing pkexec is reported as lacking admin rights.
            throw new InvalidOperationException(Loc.Get("Home_Error_NoAdmin"));
        }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        _helper = p;

        // The 90 seconds include any time spent at the authentication prompt.
        var completed = await Task.WhenAny(ready.Task, Task.Delay(TimeSpan.FromSeconds(90)));
        if (completed != ready.Task || !ready.Task.Result)
        {
            // An exit can be seen before its last lines (NOGATEWAY) are read: let the readers finish.
            if (p.HasExited) await p.WaitForExitAsync();
            // -1 marks a timeout while the helper is still running.
            int exitCode = p.HasExited ? p.ExitCode : -1;
            string detail = string.Join(" | ", recent);
            // Closing stdin lets a still-running helper end.
            try { if (!p.HasExited) p.StandardInput.Close(); } catch { /* Process may have exited already between HasExited and Close. */ }
            _helper = null;
            // Teardown can no longer reach it through _helper, so it is released here.
            p.Dispose();
            // pkexec deny/dismiss exits 126/127.
            if (exitCode == 126 || exitCode == 127)
                throw new InvalidOperationException(Loc.Get("Home_Error_NoAdmin"));
            // The helper's NOGATEWAY marker gets its own message instead of the generic crash
            // text.
            if (detail.Contains("NOGATEWAY"))
                throw new InvalidOperationException(Loc.Get("Error_NoGateway"));
            string diag = Loc.Format("Tun2socks_CrashedImmediately", exitCode);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail) ? diag : diag + "\n" + detail);
        }
    }

    private async Task StopTunAsync()
    {
        // _helper is cleared before any await, so a second call returns straight away.
        var p = _helper;
        _helper = null;
        if (p == null) return;
        try
        {
            // "stop" is the helper's teardown trigger, then stdin EOF finishes cleanup.
            if (!p.HasExited)
            {
                try
                {
                    await p.StandardInput.WriteLineAsync("stop");
                    p.StandardInput.Close();
                }
                catch { /* helper already exited, or pipe already closed */ }
                // After 8 seconds the wait gives up; the helper is only disposed and may keep
                // running.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                try { await p.WaitForExitAsync(cts.Token); }
                catch (OperationCanceledException) { Logger.Warn("cc-tun did not exit within 8s"); }
            }
        }
        finally { p.Dispose(); }
    }

    /// <summary>Resolves a host to an IPv4 literal (returned unchanged if it already is one).</summary>
    private static async Task<string> ResolveToIpAsync(string host)
    {
        // An IPv6 literal is not returned as-is. It goes to DNS and ends in the error below unless
        // an IPv4 address comes back.
        if (IPAddress.TryParse(host, out var literal) && literal.AddressFamily == AddressFamily.InterNetwork)
            return host;
        var addrs = await Dns.GetHostAddressesAsync(host);
        // The first IPv4 address is used; a host with only IPv6 records throws.
        var v4 = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        return (v4 ?? throw new InvalidOperationException(Loc.Format("Error_DnsResolve", host))).ToString();
    }
}
