/*
 * Tests the account side of the app against a FakeApi. HomeViewModel fetches the subscription
 * list, loads the subscription link, reads its usage header and parses the servers, and
 * SettingsViewModel sends PIN changes. AccountApi builds the server answers for one bearer token.
 * Links supplies two servers on a port nothing listens on, so each ping fails. Each test keeps its
 * FakeApi in a using scope while the view models make requests.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using ZalmeRa.App.Services;
using ZalmeRa.App.ViewModels;

namespace ZalmeRa.Tests;

public class AccountTests
{
    private const long GiB = 1024L * 1024 * 1024;

    /// <summary>An account API whose subscription link serves <paramref name="links"/>.</summary>
    private static FakeApi AccountApi(string links, string usage = "upload=5368709120; download=8053063680; total=53687091200; expire=4102444800")
    {
        // The variable is declared before the FakeApi is built so the handler can read api.BaseUrl
        // for the sub_url. The handler runs only when a request arrives, after the assignment,
        // which is why api! is safe to dereference there.
        FakeApi? api = null;
        // Only the exact bearer token "tok" gets the subscription list. Any other token, such as
        // "stale-token", gets a 401.
        api = new FakeApi((_, path, _, auth) => path switch
        {
            "/subscriptions" when auth == "Bearer tok" =>
                (200, $$"""{"subscriptions":[{"username":"alice","sub_url":"{{api!.BaseUrl}}/sub/alice","pin":null}],"referral_link":"https://ref.example/alice"}""", null),
            "/subscriptions" => (401, "{}", null),
            "/app_config" => (200, """{"server_name_style":"numbered"}""", null),
            // Base64 without padding, broken over lines, as some panels send it.
            "/sub/alice" => (200, Convert.ToBase64String(Encoding.UTF8.GetBytes(links)).TrimEnd('=').Insert(8, "\n"),
                new() { ["subscription-userinfo"] = usage }),
            _ => (404, "{}", null),
        });
        return api;
    }

    /// <summary>
    /// Both links point at the given loopback port, and nothing is started on it, so each server's
    /// ping ends as "Unreachable".
    /// </summary>
    private static string Links(int closedPort) =>
        $"vless://11111111-1111-4111-8111-111111111111@127.0.0.1:{closedPort}?type=tcp#%F0%9F%87%A9%F0%9F%87%AA%20Berlin\n" +
        $"trojan://pass@127.0.0.1:{closedPort}?security=none#NL%20Amsterdam\n";

    [AvaloniaFact]
    public async Task Home_loads_usage_and_servers_from_the_subscription()
    {
        ThemeManager.ApplyLanguage("en");
        using var api = AccountApi(Links(TestEnvironment.FreePort()));
        var vm = new HomeViewModel("tok");

        await vm.LoadAsync();

        Assert.Null(vm.ErrorMessage);
        Assert.Equal("alice", vm.UsernameDisplay);
        Assert.Equal("https://ref.example/alice", vm.ReferralLink);
        // Worked from the default usage header: upload 5368709120 is 5 GiB and download 8053063680
        // is 7.5 GiB. That uses 12.5 of the 50 GiB total, leaving 37.5.
        Assert.Equal("37.5", vm.TrafficRemainingText);
        Assert.Equal("Plan: 50 GB", vm.TrafficPlanLabelText);
        Assert.Equal("1 Jan 2100", vm.ExpiryDateText);
        Assert.EndsWith("days left", vm.ExpiryDaysLeftText);
        Assert.Equal(new[] { "Germany", "Netherlands" }, vm.Servers.Select(s => s.Country));
        // The first server in the list is selected once the load finishes.
        Assert.Equal(vm.Servers[0], vm.SelectedServer);
        Assert.All(vm.Servers, s => Assert.Equal("Unreachable", s.PingText));
    }

    [AvaloniaFact]
    public async Task Home_shows_an_unlimited_plan_and_a_refused_session()
    {
        ThemeManager.ApplyLanguage("en");
        // A header with only upload and download, no total and no expire, gives an unlimited plan
        // with no expiry.
        using var api = AccountApi(Links(TestEnvironment.FreePort()), usage: "upload=1; download=2");
        var vm = new HomeViewModel("tok");
        await vm.LoadAsync();
        Assert.Equal("∞", vm.TrafficRemainingText);
        Assert.Equal("Never expires", vm.ExpiryDateText);

        // AccountApi answers "stale-token" with 401, and the refresh turns that into this error
        // message.
        var refused = new HomeViewModel("stale-token");
        await refused.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("Could not load your subscription.", refused.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task A_blocked_account_empties_the_list_and_a_disabled_one_is_signed_out()
    {
        const string placeholder = "vless://00000000-0000-0000-0000-000000000000@0.0.0.0:1?type=tcp#";
        var port = TestEnvironment.FreePort();
        var home = new HomeViewModel("tok");
        // The first load with ordinary links fills the quick-connect list, so the later
        // Assert.Empty shows that the refresh cleared it.
        using (AccountApi(Links(port))) await home.LoadAsync();
        Assert.NotEmpty(home.QuickConnectServers);
        // A placeholder link ahead of the real links carries a notice in its name. Here that name
        // becomes ErrorMessage, and none of the servers after it are kept.
        using (AccountApi(placeholder + "Account%20blocked\n" + Links(port)))
        {
            await home.RefreshCommand.ExecuteAsync(null);
            Assert.Equal("Account blocked", home.ErrorMessage);
            Assert.Empty(home.Servers);
            Assert.Empty(home.QuickConnectServers);
            Assert.Null(home.SelectedServer);
        }

        // A token is saved first so the later null check shows that the sign-out removed it.
        SessionStore.SaveToken("tok");
        // With this placeholder name, a non-English notice, the load raises LoggedOut and clears
        // the saved token.
        using (AccountApi(placeholder + Uri.EscapeDataString("حساب شما غیرفعال شده است") + "\n" + Links(port)))
        {
            var vm = new HomeViewModel("tok");
            var signedOut = false;
            vm.LoggedOut += () => signedOut = true;
            await vm.LoadAsync();
            Assert.True(signedOut);
            Assert.Null(SessionStore.GetToken());
        }
    }

    /// <summary>
    /// A 200 clears OldPin, while a 401 or 400 leaves it as typed. Each status gets its own
    /// message.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(200, "Your PIN was changed.", "")]
    [InlineData(401, "The current PIN is wrong.", "123456")]
    [InlineData(400, "The new PIN is not valid.", "123456")]
    public async Task Change_pin_reports_each_server_answer(int status, string message, string oldPinAfter)
    {
        ThemeManager.ApplyLanguage("en");
        string? sent = null;
        // The handler records the path, auth header and body of the single request so the exact
        // JSON can be compared.
        using var api = new FakeApi((_, path, body, auth) => { sent = $"{path} {auth} {body}"; return (status, "{}", null); });
        var vm = new SettingsViewModel("tok") { OldPin = "123456", NewPin = "654321", ConfirmNewPin = "654321" };

        await vm.ChangePinCommand.ExecuteAsync(null);

        Assert.Equal("""/change_pin Bearer tok {"old_pin":"123456","new_pin":"654321"}""", sent);
        Assert.Equal(message, vm.ChangePinMessage);
        Assert.Equal(oldPinAfter, vm.OldPin);
    }

    [AvaloniaFact]
    public async Task Change_pin_checks_six_digits_and_the_confirmation_before_asking()
    {
        ThemeManager.ApplyLanguage("en");
        var asked = false;
        using var api = new FakeApi((_, _, _, _) => { asked = true; return (200, "{}", null); });
        // "12345a" contains a non-digit, so the six-digit check fails before anything is sent.
        var vm = new SettingsViewModel("tok") { OldPin = "123456", NewPin = "12345a", ConfirmNewPin = "12345a" };
        await vm.ChangePinCommand.ExecuteAsync(null);
        Assert.Equal("A PIN has six digits.", vm.ChangePinMessage);

        vm.NewPin = "654321";
        vm.ConfirmNewPin = "654322";
        await vm.ChangePinCommand.ExecuteAsync(null);
        Assert.Equal("The new PINs do not match.", vm.ChangePinMessage);
        // Neither failed check reached the FakeApi.
        Assert.False(asked);
    }
}
