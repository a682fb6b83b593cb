/*
 * Tests how subscription text becomes servers. ServerParser turns vless, vmess, trojan and
 * shadowsocks links into entries with xray outbounds and stable tags. CountryUtils finds countries
 * in names and builds labels, and HomeViewModel groups, searches, pings and selects the parsed
 * servers. Vless builds a loopback link with its name URI-escaped, and Base64 encodes text with
 * padding.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using ZalmeRa.App.Services;
using ZalmeRa.App.ViewModels;

namespace ZalmeRa.Tests;

public class ServerTests
{
    private const string Uuid = "11111111-1111-4111-8111-111111111111";

    private static string Vless(int port, string name, string query = "type=tcp") =>
        $"vless://{Uuid}@127.0.0.1:{port}?{query}#{Uri.EscapeDataString(name)}";

    private static string Base64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [AvaloniaFact]
    public async Task Servers_page_groups_searches_and_pings_the_subscription()
    {
        ThemeManager.ApplyLanguage("en");
        // Port 0 lets the system pick a free port, and the listener accepts the pings made while
        // the page loads.
        var live = new TcpListener(IPAddress.Loopback, 0);
        live.Start();
        var livePort = ((IPEndPoint)live.LocalEndpoint).Port;
        // A free port with nothing started on it, for the one unreachable server.
        var closed = TestEnvironment.FreePort();
        // Eight servers: two in Germany (one closed, one live), one in the Netherlands, one marked
        // SOS, one with no country, and one each with a flag for the United States and France,
        // plus a JP name.
        var links = string.Join("\n",
            Vless(closed, "🇩🇪 Berlin"), Vless(livePort, "DE Frankfurt", "type=ws"), Vless(livePort, "NL Amsterdam"),
            Vless(livePort, "Backup"), Vless(livePort, "SOS emergency"), Vless(livePort, "🇺🇸 New York"),
            Vless(livePort, "🇫🇷 Paris"), Vless(livePort, "JP Tokyo"));
        FakeApi? api = null;
        // The handler reads api.BaseUrl, so api is assigned in the same statement as the using.
        // The /app_config request gets a 404 here.
        using var _ = api = new FakeApi((_, path, _, _) => path switch
        {
            "/subscriptions" => (200, $$"""{"subscriptions":[{"username":"a","sub_url":"{{api!.BaseUrl}}/sub"}],"referral_link":""}""", null),
            "/sub" => (200, Base64(links), null),
            _ => (404, "{}", null),
        });
        var vm = new HomeViewModel("tok");

        await vm.LoadAsync();
        // The listener is stopped only after loading, so the pings taken during the load reached
        // it.
        live.Stop();

        // SOS comes first, and the rest follow in name order, with Other servers sorted among them
        // by name.
        Assert.Equal(new[] { "SOS", "France", "Germany", "Japan", "Netherlands", "Other servers", "United States" },
            vm.ServerGroups.Select(g => g.Name));
        Assert.Equal(new[] { "Germany", "Netherlands", "Other servers", "SOS" }, vm.QuickConnectServers.Select(s => s.Country));
        // Within a group the live server comes before the unreachable one, and numbering follows the list.
        var germany = vm.ServerGroups.Single(g => g.Name == "Germany").Items;
        // Server 1 is the closed Berlin link, first in the subscription. Server 2 is the live
        // Frankfurt link, listed first because it answered.
        Assert.Equal(new[] { "Server 2", "Server 1" }, germany.Select(s => s.DisplayName));
        Assert.EndsWith(" ms", germany[0].PingText);
        Assert.Equal("Unreachable", germany[1].PingText);

        // Lowercase "germ" matches the group name, so matching ignores case.
        vm.ServerSearchText = "germ";
        Assert.Equal("Germany", Assert.Single(vm.ServerGroups).Name);
        // The search also matches a server's display name.
        vm.ServerSearchText = "server 2";
        Assert.Equal("Germany", Assert.Single(vm.ServerGroups).Name);

        // Selecting one item clears the selection on the other.
        vm.SelectServerCommand.Execute(germany[1]);
        Assert.True(germany[1].IsSelected);
        Assert.False(germany[0].IsSelected);
    }

    [Fact]
    public void Each_scheme_gives_its_xray_outbound()
    {
        var vmess = Base64("""{"v":"2","ps":"🇩🇪 VM","add":"vm.example","port":"443","id":"22222222-2222-4222-8222-222222222222","aid":"0","net":"grpc","path":"svc","tls":"tls","sni":"sni.example"}""");
        // In SIP002 form only method:password is base64, here unpadded and with the URL-safe '-'
        // in place of '+', followed by @host:port.
        var sip002 = "ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-128-gcm:pw")).TrimEnd('=').Replace('+', '-') + "@ss.example:8388#SS%20one";
        // In legacy form method:password@host:port is all base64, so the host and port come from
        // the decoded text.
        var legacy = "ss://" + Base64("chacha20-ietf-poly1305:pw2@10.1.2.3:8389") + "#SS%20two";
        var text = string.Join("\n",
            $"vless://{Uuid}@v.example:443?type=ws&security=tls&sni=s.example&host=h.example&path=%2Fws&fp=chrome&alpn=h2,http/1.1&flow=xtls-rprx-vision#VL",
            "vmess://" + vmess,
            "trojan://secret@t.example:443?type=tcp&headerType=http&host=th.example#TR",
            sip002, legacy);

        var entries = ServerParser.Parse(text);

        Assert.Equal(new[] { "vless", "vmess", "trojan", "shadowsocks", "shadowsocks" }, entries.Select(e => e.Protocol));
        Assert.Equal(new[] { "VL", "🇩🇪 VM", "TR", "SS one", "SS two" }, entries.Select(e => e.RawName));
        Assert.Equal(("10.1.2.3", 8389), (entries[4].Host, entries[4].Port));

        static string Json(JsonNode? n) => n!.ToJsonString();
        var vl = entries[0].Outbound;
        // vless users get encryption none and keep the flow parameter.
        Assert.Equal("""{"id":"11111111-1111-4111-8111-111111111111","encryption":"none","flow":"xtls-rprx-vision"}""", Json(vl["settings"]!["vnext"]![0]!["users"]![0]));
        // The ws transport takes its path and Host header from the link. sni, fp and alpn go to
        // tlsSettings, with alpn split at commas.
        Assert.Equal("""{"network":"ws","security":"tls","wsSettings":{"path":"/ws","headers":{"Host":"h.example"}},"tlsSettings":{"serverName":"s.example","fingerprint":"chrome","alpn":["h2","http/1.1"]}}""", Json(vl["streamSettings"]));
        var vm = entries[1].Outbound;
        // The vmess port string "443" becomes the number 443, aid becomes alterId, and security is
        // set to auto.
        Assert.Equal("""{"address":"vm.example","port":443,"users":[{"id":"22222222-2222-4222-8222-222222222222","alterId":0,"security":"auto"}]}""", Json(vm["settings"]!["vnext"]![0]));
        Assert.Equal("""{"network":"grpc","security":"tls","grpcSettings":{"serviceName":"svc"},"tlsSettings":{"serverName":"sni.example"}}""", Json(vm["streamSettings"]));
        // A trojan link without a security parameter means TLS.
        Assert.Equal("""{"network":"tcp","security":"tls","tcpSettings":{"header":{"type":"http","request":{"path":["/"],"headers":{"Host":["th.example"]}}}},"tlsSettings":{"serverName":"th.example"}}""", Json(entries[2].Outbound["streamSettings"]));
        Assert.Equal("""{"servers":[{"address":"ss.example","port":8388,"method":"aes-128-gcm","password":"pw"}]}""", Json(entries[3].Outbound["settings"]));
        Assert.Equal("""{"servers":[{"address":"10.1.2.3","port":8389,"method":"chacha20-ietf-poly1305","password":"pw2"}]}""", Json(entries[4].Outbound["settings"]));
    }

    [Fact]
    public void Parser_skips_what_is_no_server_and_keeps_tags_stable()
    {
        var text = string.Join("\n",
            "", "   ", "http://example.com/", "vless://no-port@host.example#x", "vmess://%%%notbase64", "ss://" + Base64("no-method"),
            "vless://00000000-0000-0000-0000-000000000000@0.0.0.0:1?type=tcp#notice",
            Vless(2000, "A"), Vless(2000, "A again"), Vless(2001, "B"));

        var first = ServerParser.Parse(text);
        var renamed = ServerParser.Parse(text.Replace("#A", "#Renamed"));

        Assert.Equal(new[] { "A", "A again", "B" }, first.Select(e => e.RawName));
        // Each kept entry gets its own tag, even the two that share a host and port.
        Assert.Equal(3, first.Select(e => e.Tag).Distinct().Count());
        // A and "A again" differ only in name, and the identity key ignores the name.
        Assert.Equal(first[0].IdentityKey, first[1].IdentityKey);
        // Renaming a server changes neither its tag nor its identity key.
        Assert.Equal(first.Select(e => e.Tag), renamed.Select(e => e.Tag));
        Assert.Equal(first.Select(e => e.IdentityKey), renamed.Select(e => e.IdentityKey));
    }

    [AvaloniaFact]
    public void Country_and_label_rules()
    {
        ThemeManager.ApplyLanguage("en");
        // A flag anywhere in the name gives the country.
        Assert.Equal(("DE", "Germany"), CountryUtils.ExtractCountry("Fast 🇩🇪 #1"));
        // A two-letter code at the start, followed by a dash, also gives the country.
        Assert.Equal(("NL", "Netherlands"), CountryUtils.ExtractCountry("NL-Amsterdam"));
        // "DEV" is not read as DE, so a code must stand alone.
        Assert.Null(CountryUtils.ExtractCountry("DEV server in Berlin"));
        // An unknown code gives null.
        Assert.Null(CountryUtils.ExtractCountry("ZZ unknown"));
        Assert.Null(CountryUtils.ExtractCountry("Backup"));

        // Both the numbered style and an unknown style give "Server" followed by the index.
        Assert.Equal("Server 3", CountryUtils.ServerLabel("numbered", 3, "VLESS", 85));
        Assert.Equal("Server 3", CountryUtils.ServerLabel("something-new", 3, "VLESS", 85));
        // The provider style gives the protocol label with the ping, or the label alone when the
        // ping is null.
        Assert.Equal("VLESS · 85 ms", CountryUtils.ServerLabel("provider", 3, CountryUtils.ProtocolLabel("vless"), 85));
        Assert.Equal("Shadowsocks", CountryUtils.ServerLabel("provider", 3, CountryUtils.ProtocolLabel("shadowsocks"), null));
    }
}
