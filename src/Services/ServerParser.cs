/*
 * Turns decoded subscription text into ServerEntry records. Parse splits the text into lines, and
 * ParseLink picks a parser by URI scheme. Each parser builds xray's settings object, and
 * StreamSettings builds its streamSettings object. Entry then wraps both into an outbound. A link
 * that throws one of the listed exceptions is logged and skipped; an unknown scheme gives null and
 * is skipped without a log line. Parse then derives each tag from a SHA-256 of the identity key,
 * so within one call every tag is unique.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;
using ZalmeRa.App.Models;

namespace ZalmeRa.App.Services;

/// <summary>
/// Turns the decoded subscription (one share link a line) into server entries, each with the xray
/// outbound for its link. Unknown, malformed and 0.0.0.0:1 placeholder links are skipped.
/// </summary>
public static class ServerParser
{
    public static List<ServerEntry> Parse(string text)
    {
        var entries = new List<ServerEntry>();
        // Per call only: tags are unique within one Parse result, not across calls.
        var tags = new HashSet<string>();
        foreach (var rawLine in text.Split('\n'))
        {
            // Trim also drops a trailing '\r', so CRLF-separated text parses the same as LF.
            var line = rawLine.Trim();
            if (line.Length == 0) continue;
            ServerEntry? entry;
            try { entry = ParseLink(line); }
            catch (Exception ex) when (ex is FormatException or UriFormatException or ArgumentException
                                           or InvalidOperationException or System.Text.Json.JsonException)
            {
                Logger.Warn($"ServerParser: skipped a malformed link: {ex.Message}");
                continue;
            }
            if (entry is null || (entry.Host == "0.0.0.0" && entry.Port == 1)) continue;

            // The tag comes from the identity, so a renamed link keeps its tag; a repeated
            // identity gets a numbered suffix.
            var baseTag = "srv-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(entry.IdentityKey)))[..12].ToLowerInvariant();
            var tag = baseTag;
            // If three links share one identity, the first keeps the base tag and the next two get
            // "-2" and "-3" appended.
            for (var n = 2; !tags.Add(tag); n++) tag = $"{baseTag}-{n}";
            // Every parser builds its entry with an empty Tag, so it is filled in here.
            entries.Add(entry with { Tag = tag });
        }
        return entries;
    }

    private static ServerEntry? ParseLink(string line)
    {
        // A line with no "://" yields the whole line as its scheme, which matches no case and
        // gives null.
        var scheme = line.Split("://", 2)[0].ToLowerInvariant();
        return scheme switch
        {
            "vless" => ParseVlessOrTrojan(line, "vless"),
            "trojan" => ParseVlessOrTrojan(line, "trojan"),
            "vmess" => ParseVmess(line),
            "ss" => ParseShadowsocks(line),
            _ => null,
        };
    }

    private static ServerEntry ParseVlessOrTrojan(string line, string protocol)
    {
        var uri = new Uri(line);
        // A query parameter that is absent reads as null, so the defaults below apply.
        var q = HttpUtility.ParseQueryString(uri.Query);
        // For vless this is the user id, for trojan the password; both are percent-decoded.
        var credential = Uri.UnescapeDataString(uri.UserInfo);
        if (credential.Length == 0) throw new FormatException($"{protocol} link without a user");
        var host = uri.IdnHost;
        // Uri.Port is -1 when the link gives no port (these schemes have no default), so
        // RequirePort throws and the link is skipped.
        var port = RequirePort(uri.Port);

        // The flow key is written only when the link has a non-empty flow parameter, and
        // encryption defaults to "none".
        JsonObject settings = protocol == "vless"
            ? new JsonObject
            {
                ["vnext"] = new JsonArray(new JsonObject
                {
                    ["address"] = host,
                    ["port"] = port,
                    ["users"] = new JsonArray(WithOptional(new JsonObject
                    {
                        ["id"] = credential,
                        ["encryption"] = q["encryption"] ?? "none",
                    }, "flow", q["flow"])),
                }),
            }
            : new JsonObject
            {
                ["servers"] = new JsonArray(new JsonObject
                {
                    ["address"] = host,
                    ["port"] = port,
                    ["password"] = credential,
                }),
            };

        // When there is no security parameter, trojan defaults to TLS and vless to none.
        var stream = StreamSettings(
            network: q["type"], security: q["security"] ?? (protocol == "trojan" ? "tls" : "none"),
            sni: q["sni"], host: q["host"], path: q["path"], serviceName: q["serviceName"],
            headerType: q["headerType"], fingerprint: q["fp"], publicKey: q["pbk"], shortId: q["sid"],
            alpn: q["alpn"]);
        // uri.Fragment still carries its leading '#', which Name strips before percent-decoding.
        return Entry(protocol, Name(uri.Fragment), credential, host, port, settings, stream);
    }

    private static ServerEntry ParseVmess(string line)
    {
        // The "#name" tail is cut before Base64 decoding; the display name comes from the JSON's
        // "ps" field instead.
        var body = line["vmess://".Length..];
        var hash = body.IndexOf('#');
        if (hash >= 0) body = body[..hash];
        // JSON that is not an object makes AsObject throw InvalidOperationException, which Parse
        // catches.
        var json = JsonNode.Parse(DecodeBase64(body))!.AsObject();
        // ToString gives a number's text, so a port given as 443 or as "443" reads the same; an
        // empty string counts as missing.
        string? Field(string key) => json[key]?.ToString() is { Length: > 0 } v ? v : null;

        var host = Field("add") ?? throw new FormatException("vmess link without an address");
        // A missing port becomes "0", which RequirePort rejects.
        var port = RequirePort(int.Parse(Field("port") ?? "0"));
        var id = Field("id") ?? throw new FormatException("vmess link without an id");
        var settings = new JsonObject
        {
            ["vnext"] = new JsonArray(new JsonObject
            {
                ["address"] = host,
                ["port"] = port,
                ["users"] = new JsonArray(new JsonObject
                {
                    ["id"] = id,
                    ["alterId"] = int.TryParse(Field("aid"), out var aid) ? aid : 0,
                    ["security"] = Field("scy") ?? "auto",
                }),
            }),
        };
        var network = Field("net");
        // In this JSON, gRPC carries its service name in the "path" field, so for grpc it is
        // passed as both path and serviceName.
        var stream = StreamSettings(
            network: network, security: Field("tls") ?? "none", sni: Field("sni"), host: Field("host"),
            path: Field("path"), serviceName: network == "grpc" ? Field("path") : null,
            headerType: Field("type"), fingerprint: Field("fp"), publicKey: null, shortId: null,
            alpn: Field("alpn"));
        return Entry("vmess", Field("ps") ?? "", id, host, port, settings, stream);
    }

    private static ServerEntry ParseShadowsocks(string line)
    {
        var hash = line.IndexOf('#');
        var name = hash >= 0 ? Name(line[hash..]) : "";
        var body = (hash >= 0 ? line[..hash] : line)["ss://".Length..];
        var query = body.IndexOf('?');
        if (query >= 0) body = body[..query];
        body = body.TrimEnd('/');

        string userInfo, hostPort;
        // The last '@' is used, so a plain-text password that contains '@' stays in the user info.
        var at = body.LastIndexOf('@');
        if (at >= 0)
        {
            // SIP002: the user info is Base64 (method:password) or, for newer ciphers, plain text.
            userInfo = Uri.UnescapeDataString(body[..at]);
            // Only user info with no ':' after percent-decoding is treated as Base64.
            if (!userInfo.Contains(':')) userInfo = DecodeBase64(userInfo);
            hostPort = body[(at + 1)..];
        }
        else
        {
            // The older form: everything Base64, method:password@host:port.
            var decoded = DecodeBase64(Uri.UnescapeDataString(body));
            at = decoded.LastIndexOf('@');
            if (at < 0) throw new FormatException("ss link without a server");
            userInfo = decoded[..at];
            hostPort = decoded[(at + 1)..];
        }

        // The first ':' splits the two, so the password may contain ':' but the method may not; a
        // missing or empty method is rejected.
        var colon = userInfo.IndexOf(':');
        if (colon <= 0) throw new FormatException("ss link without a method");
        var method = userInfo[..colon];
        var password = userInfo[(colon + 1)..];
        var endpoint = new Uri("ss://" + hostPort);
        var host = endpoint.IdnHost;
        var port = RequirePort(endpoint.Port);
        var settings = new JsonObject
        {
            ["servers"] = new JsonArray(new JsonObject
            {
                ["address"] = host,
                ["port"] = port,
                ["method"] = method,
                ["password"] = password,
            }),
        };
        // Shadowsocks gets a plain TCP stream with no security settings.
        return Entry("shadowsocks", name, $"{method}:{password}", host, port, settings,
            new JsonObject { ["network"] = "tcp" });
    }

    private static ServerEntry Entry(string protocol, string name, string credential, string host, int port,
        JsonObject settings, JsonObject stream) =>
        new(Tag: "", RawName: name, Protocol: protocol,
            IdentityKey: $"{protocol}://{credential}@{host}:{port}", Host: host, Port: port,
            Outbound: new JsonObject
            {
                ["protocol"] = protocol,
                ["settings"] = settings,
                ["streamSettings"] = stream,
            });

    /// <summary>The streamSettings object, read the way xray reads the share link's parameters.</summary>
    private static JsonObject StreamSettings(string? network, string security, string? sni, string? host,
        string? path, string? serviceName, string? headerType, string? fingerprint, string? publicKey,
        string? shortId, string? alpn)
    {
        // A missing or empty network type means tcp.
        network = string.IsNullOrEmpty(network) ? "tcp" : network;
        var stream = new JsonObject { ["network"] = network, ["security"] = security };
        // A network not listed here keeps only its network and security keys.
        switch (network)
        {
            case "ws":
                stream["wsSettings"] = WithOptional(new JsonObject { ["path"] = path ?? "/" },
                    "headers", host is null ? null : new JsonObject { ["Host"] = host });
                break;
            case "grpc":
                stream["grpcSettings"] = new JsonObject { ["serviceName"] = serviceName ?? "" };
                break;
            case "h2":
            case "http":
                // h2 and http are both written as xray's "http" network.
                stream["network"] = "http";
                stream["httpSettings"] = WithOptional(new JsonObject { ["path"] = path ?? "/" },
                    "host", host is null ? null : new JsonArray(host.Split(',').Select(h => (JsonNode?)h.Trim()).ToArray()));
                break;
            case "httpupgrade":
                stream["httpupgradeSettings"] = WithOptional(new JsonObject { ["path"] = path ?? "/" }, "host", host);
                break;
            case "kcp":
                stream["kcpSettings"] = new JsonObject { ["header"] = new JsonObject { ["type"] = headerType ?? "none" } };
                break;
            // Only tcp with an http header type gets tcpSettings; any other tcp header is left
            // out.
            case "tcp" when headerType == "http":
                stream["tcpSettings"] = new JsonObject
                {
                    ["header"] = new JsonObject
                    {
                        ["type"] = "http",
                        ["request"] = WithOptional(new JsonObject { ["path"] = new JsonArray(path ?? "/") },
                            "headers", host is null ? null : new JsonObject { ["Host"] = new JsonArray(host) }),
                    },
                };
                break;
        }

        var alpnList = alpn is null ? null : new JsonArray(alpn.Split(',').Select(a => (JsonNode?)a.Trim()).ToArray());
        // TLS falls back to the host parameter for serverName when there is no sni. Reality uses
        // sni only and defaults the fingerprint to chrome. Any other security value adds no
        // settings object.
        if (security == "tls")
            stream["tlsSettings"] = WithOptional(WithOptional(WithOptional(new JsonObject(),
                "serverName", sni ?? host), "fingerprint", fingerprint), "alpn", alpnList);
        else if (security == "reality")
            stream["realitySettings"] = WithOptional(WithOptional(WithOptional(WithOptional(new JsonObject(),
                "serverName", sni), "fingerprint", fingerprint ?? "chrome"), "publicKey", publicKey), "shortId", shortId);
        return stream;
    }

    /// <summary>
    /// A null or empty string, and any value that is neither a string nor a JsonNode, leaves the
    /// key out. The same object is returned so calls can be nested.
    /// </summary>
    private static JsonObject WithOptional(JsonObject obj, string key, object? value)
    {
        switch (value)
        {
            case string s when s.Length > 0: obj[key] = s; break;
            case JsonNode node: obj[key] = node; break;
        }
        return obj;
    }

    /// <summary>
    /// TrimStart removes every leading '#', not only the first.
    /// </summary>
    private static string Name(string fragment) => Uri.UnescapeDataString(fragment.TrimStart('#'));

    private static int RequirePort(int port) =>
        port is > 0 and <= 65535 ? port : throw new FormatException("link without a valid port");

    private static string DecodeBase64(string s)
    {
        // Maps URL-safe Base64 to the standard alphabet and pads it. Input that is still invalid
        // makes FromBase64String throw FormatException, which Parse catches.
        s = s.Trim().Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(SubscriptionClient.PadBase64(s)));
    }
}
