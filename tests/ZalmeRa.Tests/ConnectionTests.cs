/*
 * Runs the tunnel end to end using scripts and local servers. The constructor puts stubs/bin first
 * on PATH, so the app starts the xray found there. PathFirst can shadow any command, that one
 * included, with a script for a single test. StartServers runs v2ray on loopback with one inbound
 * per protocol, and the proxy test sends a real HTTP request through the app's proxy port to a
 * FakeApi page. TunnelService.Instance is one object shared by every test, so Dispose disconnects
 * it and restores PATH.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using ZalmeRa.App.Models;
using ZalmeRa.App.Services;
using ZalmeRa.App.ViewModels;
using ZalmeRa.App.Views;

namespace ZalmeRa.Tests;

/// <summary>Connects through the stand-in xray (stubs/bin) to v2ray servers the test runs on loopback.</summary>
public sealed class ConnectionTests : IDisposable
{
    private const string Uuid = "11111111-1111-4111-8111-111111111111";
    private readonly string _originalPath = Environment.GetEnvironmentVariable("PATH") ?? "";
    private readonly List<string> _tempDirs = new();

    public ConnectionTests()
    {
        // Walks up from the build output folder until a parent holds stubs/bin/xray. If no parent
        // does, dir.Parent becomes null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "bin", "xray"))) dir = dir.Parent!;
        // PATH entries are joined with ':', so this setup assumes a Unix-like system.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs", "bin") + ":" + _originalPath);
        // Each test gets a fresh free port for the app's local proxy.
        AppPrefs.ProxyPort = TestEnvironment.FreePort();
        ThemeManager.ApplyLanguage("en");
    }

    public void Dispose()
    {
        // Ends any tunnel a test left up, since the service instance outlives the test.
        TunnelService.Instance.DisconnectSync();
        Environment.SetEnvironmentVariable("PATH", _originalPath);
        // Recursively deletes every script folder that PathFirst made.
        foreach (var d in _tempDirs) Directory.Delete(d, true);
    }

    /// <summary>A folder of scripts put first on PATH.</summary>
    private void PathFirst(params (string Name, string Script)[] scripts)
    {
        // The folder is recorded so Dispose can delete it.
        var dir = Directory.CreateTempSubdirectory("zalmera-bin").FullName;
        _tempDirs.Add(dir);
        foreach (var (name, script) in scripts) WriteScript(Path.Combine(dir, name), script);
        // Prepended to the current PATH, which already starts with stubs/bin, so these scripts win
        // over a stub with the same name.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    private static void WriteScript(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Mode 0b111_101_101 is rwxr-xr-x: the owner can write the script and everyone can run it.
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    private static Process StartServers(out Dictionary<string, int> ports)
    {
        // One free port per protocol, keyed by protocol name.
        ports = new[] { "vless", "vmess", "trojan", "shadowsocks" }.ToDictionary(p => p, _ => TestEnvironment.FreePort());
        var inbounds = new JsonArray(
            Inbound(ports["vless"], "vless", new JsonObject { ["clients"] = new JsonArray(new JsonObject { ["id"] = Uuid }), ["decryption"] = "none" }),
            Inbound(ports["vmess"], "vmess", new JsonObject { ["clients"] = new JsonArray(new JsonObject { ["id"] = Uuid, ["alterId"] = 0 }) }),
            Inbound(ports["trojan"], "trojan", new JsonObject { ["clients"] = new JsonArray(new JsonObject { ["password"] = "pw" }) }),
            Inbound(ports["shadowsocks"], "shadowsocks", new JsonObject { ["method"] = "aes-128-gcm", ["password"] = "pw" }));
        var config = Path.GetTempFileName();
        File.WriteAllText(config, new JsonObject
        {
            ["inbounds"] = inbounds,
            ["outbounds"] = new JsonArray(new JsonObject { ["protocol"] = "freedom" }),
        }.ToJsonString());
        // v2ray is looked up on PATH and started with the config file written above.
        var v2ray = Process.Start(new ProcessStartInfo("v2ray") { ArgumentList = { "-config", config }, RedirectStandardOutput = true })!;
        // Returns only after every inbound accepts connections.
        foreach (var port in ports.Values) WaitForPort(port);
        return v2ray;

        static JsonObject Inbound(int port, string protocol, JsonObject settings) =>
            new() { ["listen"] = "127.0.0.1", ["port"] = port, ["protocol"] = protocol, ["settings"] = settings };
    }

    private static void WaitForPort(int port)
    {
        // Tries up to 100 times with 100 ms between tries, about ten seconds in all, then checks
        // once more before throwing.
        for (var i = 0; i < 100 && !Accepts(port); i++) Thread.Sleep(100);
        if (Accepts(port)) return;
        throw new TimeoutException($"nothing listens on {port}");
    }

    private static bool Accepts(int port)
    {
        // A completed TCP connect counts as listening. A refused one throws SocketException and
        // counts as not listening.
        try { using var c = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Builds one vless entry for a loopback port. The tests pass port 1, which none of them starts
    /// a server on.
    /// </summary>
    private static ServerEntry Entry(int port) => ServerParser.Parse($"vless://{Uuid}@127.0.0.1:{port}?type=tcp#DE")[0];

    [AvaloniaFact]
    public async Task Proxy_mode_carries_a_request_through_each_protocol_and_disconnects()
    {
        AppPrefs.Tunnel = TunnelMode.Proxy;
        // Every request to the page gets this body, so receiving it through the proxy shows that
        // the whole chain carried the request.
        using var page = FakeApi.Answering(200, "through the tunnel");
        using var v2ray = StartServers(out var ports);
        // One link per scheme: vless and trojan with security none, vmess as base64 JSON, and
        // shadowsocks with a base64 method:password ahead of the host.
        var links = string.Join("\n",
            $"vless://{Uuid}@127.0.0.1:{ports["vless"]}?type=tcp&security=none#A",
            "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes($$"""{"v":"2","ps":"B","add":"127.0.0.1","port":"{{ports["vmess"]}}","id":"{{Uuid}}","aid":"0","net":"tcp","tls":""}""")),
            $"trojan://pw@127.0.0.1:{ports["trojan"]}?security=none#C",
            "ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-128-gcm:pw")) + $"@127.0.0.1:{ports["shadowsocks"]}#D");
        var tunnel = TunnelService.Instance;
        // Every request from this client goes to the app's local HTTP proxy port.
        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{AppPrefs.ProxyPort}"), UseProxy = true });

        try
        {
            foreach (var server in ServerParser.Parse(links))
            {
                await tunnel.ConnectAsync(server);
                Assert.Equal(ConnectionState.Connected, tunnel.State);
                Assert.Equal(server, tunnel.CurrentServer);
                Assert.Equal("through the tunnel", await http.GetStringAsync(page.BaseUrl + "/"));

                // As quitting and signing out do it, from the UI thread.
                tunnel.DisconnectSync();
                Assert.Equal(ConnectionState.Disconnected, tunnel.State);
                // The closed proxy port shows the local proxy was shut down, not just that the
                // state changed.
                Assert.False(Accepts(AppPrefs.ProxyPort));
            }
        }
        finally { v2ray.Kill(); }
    }

    [AvaloniaFact]
    public async Task Connect_marks_and_names_the_server_it_connected_not_one_selected_meanwhile()
    {
        AppPrefs.Tunnel = TunnelMode.Proxy;
        // The notify-send script appends its arguments to a file named shown in its own folder, so
        // each notification leaves a line there.
        PathFirst(("notify-send", "echo \"$*\" >> \"$(dirname \"$0\")/shown\""));
        // _tempDirs[^1] is the folder PathFirst just made.
        var shown = Path.Combine(_tempDirs[^1], "shown");
        var vm = new HomeViewModel("tok");
        foreach (var entry in ServerParser.Parse($"vless://{Uuid}@127.0.0.1:1?type=tcp#SE\nvless://{Uuid}@127.0.0.1:2?type=tcp#NO"))
            vm.Servers.Add(new ServerListItem(entry));
        var (sweden, norway) = (vm.Servers[0], vm.Servers[1]);
        vm.SelectedServer = sweden;

        // The command is started but not awaited, so the selection can change while the connect is
        // running.
        var connecting = vm.ToggleConnectionCommand.ExecuteAsync(null);
        vm.SelectedServer = norway;
        await connecting;
        // Runs the work posted to the UI thread, so updates from the connect reach the list items
        // before the asserts.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(sweden.Entry, TunnelService.Instance.CurrentServer);
        Assert.True(sweden.IsConnected);
        Assert.False(norway.IsConnected);
        // Home view models of other tests announce it too, each with its own selection (never these countries).
        for (var i = 0; i < 50 && !(File.Exists(shown) && File.ReadAllText(shown).Contains("Sweden")); i++) await Task.Delay(100);
        Assert.Contains("Connected to Sweden", File.ReadAllText(shown));
    }

    [AvaloniaFact]
    public async Task A_signed_out_home_no_longer_follows_the_tunnel()
    {
        AppPrefs.Tunnel = TunnelMode.Proxy;
        // Every request is answered 404, so the home's load fails and sets ErrorMessage.
        using var api = FakeApi.Answering(404);
        // Building a ShellView with a token creates its HomeViewModel, which starts loading
        // without being asked.
        var home = new ShellView("tok").HomeViewModel!;
        for (var i = 0; i < 100 && home.ErrorMessage == null; i++) await Task.Delay(50);   // its load is done
        // The logout happens only after the load has finished.
        home.LogoutCommand.Execute(null);

        // The next session's connect.
        await TunnelService.Instance.ConnectAsync(Entry(1));
        // If the signed-out home still followed the tunnel, this flush would carry the Connected
        // state into it.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ConnectionState.Disconnected, home.State);
    }

    [AvaloniaFact]
    public async Task A_failed_connect_reports_why_and_returns_to_disconnected()
    {
        var tunnel = TunnelService.Instance;
        var states = new List<ConnectionState>();
        // Records every state the service reports during the failing connect.
        tunnel.StateChanged += states.Add;

        AppPrefs.Tunnel = TunnelMode.Proxy;
        // A failing xray that writes to stderr and exits with status 23.
        PathFirst(("xray", "echo 'config rejected' >&2; exit 23"));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => tunnel.ConnectAsync(Entry(1)));
        // The exception text carries what xray wrote to stderr.
        Assert.Contains("config rejected", ex.Message);
        Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Disconnected }, states);
        Assert.Null(tunnel.CurrentServer);
        // Unsubscribed so the shared service stops adding to this list.
        tunnel.StateChanged -= states.Add;
    }

    [AvaloniaFact]
    public async Task Tun_mode_reports_no_gateway_no_admin_and_a_missing_helper()
    {
        // For any other user the test returns early and passes.
        if (Environment.UserName != "root") return;   // cc-tun runs directly only as root
        var tunnel = TunnelService.Instance;
        AppPrefs.Tunnel = TunnelMode.Tun;
        var helper = Path.Combine(AppContext.BaseDirectory, "cc-tun");
        // The helper's text is kept so the finally block can restore it after the helper is
        // overwritten and then deleted.
        var original = File.ReadAllText(helper);
        try
        {
            // The real helper, with an `ip` that shows no default route.
            PathFirst(("ip", "exit 0"));
            // An ip that prints nothing and exits 0 leaves the real helper no default route to
            // find.
            var noGateway = await Assert.ThrowsAsync<InvalidOperationException>(() => tunnel.ConnectAsync(Entry(1)));
            Assert.Equal("No default gateway was found. Check your network connection.", noGateway.Message);
            Assert.Equal(ConnectionState.Disconnected, tunnel.State);

            WriteScript(helper, "exit 126");   // what pkexec answers when the user refuses
            var noAdmin = await Assert.ThrowsAsync<InvalidOperationException>(() => tunnel.ConnectAsync(Entry(1)));
            Assert.Equal("Administrator rights are needed for Tun mode.", noAdmin.Message);

            // With no helper file, ConnectAsync throws FileNotFoundException with its own message.
            File.Delete(helper);
            var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => tunnel.ConnectAsync(Entry(1)));
            Assert.Equal("The tunnel helper was not found. Please reinstall the app.", missing.Message);
            Assert.Equal(ConnectionState.Disconnected, tunnel.State);
        }
        finally
        {
            File.WriteAllText(helper, original);
            // The executable mode is set again along with the content, since the file was deleted
            // and has been recreated.
            File.SetUnixFileMode(helper, (UnixFileMode)0b111_101_101);
        }
    }

    [Fact]
    public async Task Start_ends_only_the_orphaned_xray()
    {
        var crashed = new XrayProcessManager();   // an instance that never stops its xray
        // Port 1 is enough here: only the xray process and its HTTP port matter.
        await crashed.StartAsync(Entry(1));
        // Ends the xray that crashed left running, so its HTTP port no longer accepts connections.
        XrayProcessManager.KillOrphanedProcess();
        Assert.False(Accepts(XrayProcessManager.HttpPort));

        // A pid reused by another program is left alone.
        using var other = Process.Start("sleep", "30");
        // The pid file lives in the ZalmeRa folder under XDG_CONFIG_HOME.
        var pidFile = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "ZalmeRa", "xray.pid");
        // Points the pid file at the sleep process, which is not xray, to show that a recorded pid
        // alone does not get a process killed.
        File.WriteAllText(pidFile, other.Id.ToString());
        XrayProcessManager.KillOrphanedProcess();
        Assert.False(other.HasExited);
        // The pid file is removed even though nothing was killed.
        Assert.False(File.Exists(pidFile));
        other.Kill();
    }
}
