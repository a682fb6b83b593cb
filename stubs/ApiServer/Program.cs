// Stand-in for the provider's account API, which can't be had here: a small working replacement
// written from what the app's ApiClient and SubscriptionClient send and read. It listens on
// 127.0.0.1 only and keeps its accounts in a JSON data file that it reads on every request, so a
// run can change an account while the app runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = Environment.GetEnvironmentVariable("STUB_API_PORT") ?? "8787";
var dataPath = Path.GetFullPath(Environment.GetEnvironmentVariable("STUB_DATA")
    ?? Path.Combine(AppContext.BaseDirectory, "data.json"));

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var dataLock = new object();
var wrongPins = new ConcurrentDictionary<string, int>();          // username -> wrong PINs in a row
var lockedUntil = new ConcurrentDictionary<string, DateTime>();
var lastForgot = new ConcurrentDictionary<string, DateTime>();
const int MaxWrongPins = 5;
var lockTime = TimeSpan.FromMinutes(5);
var forgotInterval = TimeSpan.FromSeconds(60);

JsonObject Load()
{
    lock (dataLock) return JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
}

// Issued tokens are kept in the data file too, so a saved session outlives a restart.
void Save(JsonObject data)
{
    lock (dataLock)
        File.WriteAllText(dataPath, data.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }));
}

JsonObject? Account(JsonObject data, string? username) =>
    data["accounts"]!.AsArray().Select(a => a!.AsObject())
        .FirstOrDefault(a => (string?)a["username"] == username);

string? UserOf(HttpRequest request)
{
    var auth = request.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ") ? (string?)Load()["tokens"]?[auth["Bearer ".Length..]] : null;
}

string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

async Task<JsonObject> Body(HttpRequest request) =>
    (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();

app.MapPost("/login", async (HttpRequest request) =>
{
    var body = await Body(request);
    var username = (string?)body["username"];
    var account = Account(Load(), username);
    if (account is null) return Results.Json(new { error = "invalid" }, statusCode: 401);
    if (lockedUntil.TryGetValue(username!, out var until) && until > DateTime.UtcNow)
        return Results.Json(new { retry_after = (int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds) }, statusCode: 423);
    if ((string?)body["pin"] != (string?)account["pin"])
    {
        if (wrongPins.AddOrUpdate(username!, 1, (_, n) => n + 1) >= MaxWrongPins)
        {
            wrongPins[username!] = 0;
            lockedUntil[username!] = DateTime.UtcNow + lockTime;
        }
        return Results.Json(new { error = "invalid" }, statusCode: 401);
    }
    wrongPins[username!] = 0;
    if ((string?)account["state"] == "expired") return Results.Json(new { error = "expired" }, statusCode: 403);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    lock (dataLock)
    {
        var data = Load();
        (data["tokens"] ??= new JsonObject())[token] = username;
        Save(data);
    }
    return Results.Json(new { token });
});

app.MapGet("/subscriptions", (HttpRequest request) =>
{
    var user = UserOf(request);
    var account = Account(Load(), user);
    if (account is null) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
    return Results.Json(new
    {
        subscriptions = new[] { new { username = user, sub_url = $"{BaseUrl(request)}/sub/{Uri.EscapeDataString(user!)}", pin = (string?)account["pin"] } },
        referral_link = (string?)account["referral_link"] ?? "",
    });
});

app.MapPost("/change_pin", async (HttpRequest request) =>
{
    var user = UserOf(request);
    var body = await Body(request);
    lock (dataLock)
    {
        var data = Load();
        var account = Account(data, user);
        if (account is null || (string?)body["old_pin"] != (string?)account["pin"])
            return Results.Json(new { error = "wrong old PIN" }, statusCode: 401);
        var newPin = (string?)body["new_pin"] ?? "";
        if (newPin.Length != 6 || !newPin.All(char.IsAsciiDigit))
            return Results.Json(new { error = "the new PIN must be six digits" }, statusCode: 400);
        account["pin"] = newPin;
        Save(data);
    }
    return Results.Json(new { ok = true });
});

app.MapPost("/forgot_pin", async (HttpRequest request, ILogger<Program> log) =>
{
    var username = (string?)(await Body(request))["username"];
    if (Account(Load(), username) is null) return Results.Json(new { error = "not found" }, statusCode: 404);
    var now = DateTime.UtcNow;
    if (lastForgot.TryGetValue(username!, out var last) && now - last < forgotInterval)
        return Results.Json(new { retry_after = (int)Math.Ceiling((forgotInterval - (now - last)).TotalSeconds) }, statusCode: 429);
    lastForgot[username!] = now;
    log.LogWarning("forgot_pin: a PIN reminder would be sent to {User}", username);
    return Results.Json(new { ok = true });
});

app.MapGet("/app_version", (HttpRequest request, string? platform) =>
{
    var version = Load()["app_version"]!.AsObject();
    return Results.Json(new
    {
        version_code = (int)version["version_code"]!,
        version_name = (string?)version["version_name"],
        download_url = BaseUrl(request) + (string?)version["download_path"],
    });
});

app.MapGet("/download/{file}", (string file) =>
    Results.File(Encoding.UTF8.GetBytes($"stand-in update package {file}\n"), "application/octet-stream", file));

app.MapGet("/app_config", () => Results.Json(new { server_name_style = (string?)Load()["server_name_style"] ?? "numbered" }));

// The subscription link: the share links, one a line, Base64-encoded, with the usage header. A
// blocked or disabled account's links carry a 0.0.0.0:1 placeholder whose fragment is the notice.
app.MapGet("/sub/{username}", (string username, HttpResponse response) =>
{
    var account = Account(Load(), username);
    if (account is null) return Results.NotFound();
    var links = account["links"]?.AsArray().Select(l => (string)l!).ToList() ?? new List<string>();
    var notice = (string?)account["state"] switch
    {
        "blocked" => (string?)account["notice"] ?? "حساب شما مسدود شده است. با پشتیبانی تماس بگیرید.",
        "disabled" => (string?)account["notice"] ?? "حساب شما غیرفعال شده است.",
        _ => null,
    };
    if (notice is not null)
        links.Insert(0, $"vless://00000000-0000-0000-0000-000000000000@0.0.0.0:1?type=tcp#{Uri.EscapeDataString(notice)}");
    response.Headers["subscription-userinfo"] =
        $"upload={(long?)account["upload"] ?? 0}; download={(long?)account["download"] ?? 0}; total={(long?)account["total"] ?? 0}; expire={(long?)account["expire"] ?? 0}";
    return Results.Text(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", links))));
});

app.MapGet("/", () => Results.Text("<html><body><h1>ZalmeRa stand-in page</h1></body></html>", "text/html"));

app.Run();
