/*
 * Wraps each backend endpoint in one static async call that builds the request against
 * Config.ApiBase and sends it through one shared HttpClient. It then turns the HTTP status and any
 * JSON body fields into a result value. Login, PIN change and forgot-PIN never throw: every
 * exception, including timeouts and bodies that are not JSON, becomes a NetworkError result
 * carrying the exception message. The reads for subscriptions, app version and app config return
 * null instead on a non-success status or any failure. Authenticated calls take the bearer token
 * as a parameter rather than holding it.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ZalmeRa.App.Models;
namespace ZalmeRa.App.Services;
public static class ApiClient
{
    /// <summary>
    /// Shared by all calls; hitting the 15 second timeout raises an exception, which each method's
    /// catch turns into its failure result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<LoginResult> LoginAsync(string username, string pin)
    {
        try
        {
            var body = new JsonObject
            {
                ["username"] = username,
                ["pin"] = pin
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{Config.ApiBase}/login");
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

            using var resp = await Http.SendAsync(req);
            // Parsed before the status switch so error responses can supply retry_after; a JSON
            // null body falls back to an empty object, so missing fields read as null.
            var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync())?.AsObject() ?? new JsonObject();

            // Only 200, 423 and 403 have their own outcomes; every other status, such as 401 or
            // 500, reports invalid credentials. A 423 without retry_after yields Locked(0).
            return resp.StatusCode switch
            {
                System.Net.HttpStatusCode.OK =>
                    new LoginResult.Success((string)root["token"]!),
                System.Net.HttpStatusCode.Locked =>
                    new LoginResult.Locked((int?)root["retry_after"] ?? 0),
                System.Net.HttpStatusCode.Forbidden =>
                    new LoginResult.Expired(),
                _ =>
                    new LoginResult.Invalid(Loc.Get("Login_Error_InvalidCredentials")),
            };
        }
        catch (Exception ex)
        {
            return new LoginResult.NetworkError(ex.Message);
        }
    }

    public static async Task<SubscriptionsResponse?> GetSubscriptionsAsync(string token)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"{Config.ApiBase}/subscriptions");
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req);
            // Any non-2xx status returns null, exactly as an exception does in the catch below.
            if (!resp.IsSuccessStatusCode) return null;

            var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!.AsObject();
            var subsArray = root["subscriptions"]!.AsArray();

            var subs = new List<Subscription>();
            foreach (var node in subsArray)
            {
                var obj = node!.AsObject();
                // A missing or JSON-null pin gives a null Pin, because only a JsonValue node is
                // cast to string.
                subs.Add(new Subscription(
                    Username: (string)obj["username"]!,
                    SubUrl:   (string)obj["sub_url"]!,
                    Pin:      obj["pin"] is JsonValue v ? (string?)v : null
                ));
            }

            // A missing referral_link becomes an empty string rather than null.
            return new SubscriptionsResponse(subs, (string?)root["referral_link"] ?? "");
        }
        catch (Exception ex)
        {
            Logger.Warn("GetSubscriptionsAsync failed: " + ex.Message);
            return null;
        }
    }

    public static async Task<ChangePinResult> ChangePinAsync(string token, string oldPin, string newPin)
    {
        try
        {
            var body = new JsonObject
            {
                ["old_pin"] = oldPin,
                ["new_pin"] = newPin,
            };

            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{Config.ApiBase}/change_pin");
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var resp = await Http.SendAsync(req);
            var root = JsonNode.Parse(
                await resp.Content.ReadAsStringAsync())?.AsObject() ?? new JsonObject();

            // 401 and 400 map to localized messages about the old and the new PIN. Other non-OK
            // statuses use the server's error text when present, else a generic message.
            return resp.StatusCode switch
            {
                System.Net.HttpStatusCode.OK =>
                    new ChangePinResult.Success(),
                System.Net.HttpStatusCode.Locked =>
                    new ChangePinResult.Locked((int?)root["retry_after"] ?? 0),
                System.Net.HttpStatusCode.Unauthorized =>
                    new ChangePinResult.Invalid(Loc.Get("Settings_Error_OldPinInvalid")),
                System.Net.HttpStatusCode.BadRequest =>
                    new ChangePinResult.Invalid(Loc.Get("Settings_Error_NewPinInvalid")),
                _ =>
                    new ChangePinResult.Invalid((string?)root["error"] ?? Loc.Get("Generic_UnknownError")),
            };
        }
        catch (Exception ex)
        {
            return new ChangePinResult.NetworkError(ex.Message);
        }
    }

    public static async Task<ForgotPinResult> ForgotPinAsync(string username)
    {
        try
        {
            var body = new JsonObject { ["username"] = username };

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{Config.ApiBase}/forgot_pin");
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

            using var resp = await Http.SendAsync(req);
            var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync())?.AsObject() ?? new JsonObject();

            // A 429 without retry_after defaults to 60 seconds, unlike the Locked cases in the
            // other methods, which default to 0.
            return resp.StatusCode switch
            {
                System.Net.HttpStatusCode.OK =>
                    new ForgotPinResult.Sent(),
                System.Net.HttpStatusCode.NotFound =>
                    new ForgotPinResult.UsernameNotFound(),
                System.Net.HttpStatusCode.TooManyRequests =>
                    new ForgotPinResult.RateLimited((int?)root["retry_after"] ?? 60),
                _ =>
                    new ForgotPinResult.SendFailed(),
            };
        }
        catch (Exception ex)
        {
            return new ForgotPinResult.NetworkError(ex.Message);
        }
    }

    public static async Task<AppVersionInfo?> GetAppVersionAsync()
    {
        try
        {
            // Config.Platform selects which build's version is asked for; missing fields default
            // to 0 and empty strings.
            using var resp = await Http.GetAsync($"{Config.ApiBase}/app_version?platform={Config.Platform}");
            if (!resp.IsSuccessStatusCode) return null;
            var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!.AsObject();
            return new AppVersionInfo(
                VersionCode: (int?)root["version_code"] ?? 0,
                VersionName: (string?)root["version_name"] ?? "",
                DownloadUrl: (string?)root["download_url"] ?? "");
        }
        catch { return null; }
    }

    public static async Task<AppConfig?> GetAppConfigAsync()
    {
        try
        {
            using var resp = await Http.GetAsync($"{Config.ApiBase}/app_config");
            if (!resp.IsSuccessStatusCode) return null;
            var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!.AsObject();
            // A missing server_name_style falls back to "numbered", the same default
            // AppPrefs.ServerNameStyle uses.
            return new AppConfig(
                ServerNameStyle: (string?)root["server_name_style"] ?? "numbered");
        }
        catch { return null; }
    }
}
