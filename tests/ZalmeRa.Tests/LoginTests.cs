/*
 * Tests signing in and starting the app. LoginViewModel posts trimmed credentials to a FakeApi,
 * maps each refusal status to a message, and raises LoggedIn only on success. Its forgot-PIN
 * command maps each answer to either an info or an error message. The last two tests check
 * SingleInstance over a Unix socket in the config folder, and check that MainWindow starts hidden
 * until RestoreFromTray shows it.
 */
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using ZalmeRa.App;
using ZalmeRa.App.Services;
using ZalmeRa.App.ViewModels;

namespace ZalmeRa.Tests;

public class LoginTests
{
    /// <summary>
    /// The username is padded with spaces so the tests can check that it is trimmed before sending.
    /// </summary>
    private static LoginViewModel Filled(bool rememberMe = false) =>
        new() { Username = " alice ", Pin = "123456", RememberMe = rememberMe };

    [AvaloniaFact]
    public async Task Sign_in_sends_trimmed_fields_remembers_the_token_and_raises_LoggedIn()
    {
        string? sent = null;
        using var api = new FakeApi((method, path, body, _) =>
        {
            // Records the method, path and body of the request for the exact comparison below.
            sent = $"{method} {path} {body}";
            return (200, """{"token":"tok-1"}""", null);
        });
        var vm = Filled(rememberMe: true);
        string? loggedIn = null;
        vm.LoggedIn += t => loggedIn = t;

        await vm.LoginCommand.ExecuteAsync(null);

        Assert.Equal("""POST /login {"username":"alice","pin":"123456"}""", sent);
        Assert.Equal("tok-1", loggedIn);
        // With RememberMe set, the token is kept in SessionStore.
        Assert.Equal("tok-1", SessionStore.GetToken());
        Assert.Null(vm.ErrorMessage);

        // Without "remember me" a later sign-in leaves no saved session behind.
        await Filled().LoginCommand.ExecuteAsync(null);
        Assert.Null(SessionStore.GetToken());
    }

    [AvaloniaTheory]
    [InlineData(401, "{}", "The username or PIN is wrong.")]
    [InlineData(423, """{"retry_after":150}""", "Too many wrong tries. Try again in 2 minutes.")]
    [InlineData(403, "{}", "Your account has expired.")]
    public async Task Sign_in_shows_the_message_for_each_refusal(int status, string body, string message)
    {
        ThemeManager.ApplyLanguage("en");
        using var api = FakeApi.Answering(status, body);
        var vm = Filled();
        var raised = false;
        vm.LoggedIn += _ => raised = true;

        await vm.LoginCommand.ExecuteAsync(null);

        Assert.Equal(message, vm.ErrorMessage);
        Assert.False(raised);
        // IsBusy is cleared after a refusal too.
        Assert.False(vm.IsBusy);
    }

    [AvaloniaFact]
    public async Task Sign_in_checks_fields_first_and_reports_a_network_error()
    {
        ThemeManager.ApplyLanguage("en");
        // A whitespace-only username fails the field check before any request is made.
        var empty = new LoginViewModel { Username = "  ", Pin = "1" };
        await empty.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Enter your username and PIN.", empty.ErrorMessage);

        // Points the API at a free loopback port with nothing listening, so the request cannot
        // connect.
        Environment.SetEnvironmentVariable("CC_API_BASE_URL", $"http://127.0.0.1:{TestEnvironment.FreePort()}");
        var vm = Filled();
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.StartsWith("Could not reach the server: ", vm.ErrorMessage);
    }

    [AvaloniaTheory]
    [InlineData(200, "{}", "Your PIN has been sent to you.", null)]
    [InlineData(404, "{}", null, "No account has this username.")]
    [InlineData(429, """{"retry_after":42}""", "Please wait 42 seconds before asking again.", null)]
    [InlineData(500, "{}", "The PIN could not be sent. Try again later.", null)]
    public async Task Forgot_pin_maps_each_answer(int status, string body, string? info, string? error)
    {
        ThemeManager.ApplyLanguage("en");
        string? sent = null;
        // Records only the path and the body.
        using var api = new FakeApi((_, path, requestBody, _) => { sent = path + " " + requestBody; return (status, body, null); });
        var vm = Filled();

        await vm.ForgotPinCommand.ExecuteAsync(null);

        // Only the trimmed username is sent, without the PIN.
        Assert.Equal("""/forgot_pin {"username":"alice"}""", sent);
        Assert.Equal(info, vm.InfoMessage);
        Assert.Equal(error, vm.ErrorMessage);
    }

    [AvaloniaFact]
    public void Second_start_signals_the_first_even_after_a_stale_socket()
    {
        // A socket file left by a crashed instance: bound once, never listened on again.
        var path = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "ZalmeRa", "instance.sock");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Binding creates the socket file. Disposing closes the socket but leaves the file in
        // place.
        using (var stale = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            stale.Bind(new UnixDomainSocketEndPoint(path));

        // The leftover file does not stop the first instance from becoming primary.
        Assert.True(SingleInstance.TryBecomePrimary());
        using var shown = new SemaphoreSlim(0);
        SingleInstance.ShowRequested += () => shown.Release();

        // A second attempt fails once a primary exists, and SignalPrimary then reaches that
        // primary.
        Assert.False(SingleInstance.TryBecomePrimary());
        SingleInstance.SignalPrimary();
        // Waits up to five seconds for ShowRequested to fire.
        Assert.True(shown.Wait(TimeSpan.FromSeconds(5)));
    }

    [AvaloniaFact]
    public void A_minimized_start_stays_hidden_until_brought_forward()
    {
        // Clears any saved session before the window starts.
        SessionStore.Clear();
        var window = new MainWindow { StartMinimized = true };
        window.Show();
        // With StartMinimized set, Show keeps the window hidden.
        Assert.False(window.IsVisible);
        // As after an update: the "what's new" dialog waits for its hidden window.
        var dialog = MessageBox.ShowAsync(window, "title", "body");

        // After RestoreFromTray and RunJobs the window is visible and its dialog is its only owned
        // window.
        window.RestoreFromTray();
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.IsVisible);
        // Closing the dialog completes the ShowAsync task.
        window.OwnedWindows.Single().Close();
        Dispatcher.UIThread.RunJobs();
        Assert.True(dialog.IsCompletedSuccessfully);
        window.Close();
    }
}
