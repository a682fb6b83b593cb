/*
 * Drives the login screen by checking the input, calling ApiClient to log in or request a PIN
 * reset, and turning each result variant into a localized message. On success it saves or clears
 * the session token and raises LoggedIn. Both commands clear old messages first and hold IsBusy
 * true for the whole call.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalmeRa.App.Models;
using ZalmeRa.App.Services;

namespace ZalmeRa.App.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _pin = "";
    [ObservableProperty] private bool _rememberMe;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _infoMessage;

    /// <summary>Raised on successful login with the session token.</summary>
    public event Action<string>? LoggedIn;

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Whitespace-only input counts as missing, and the API is not called.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Pin))
        {
            ErrorMessage = Loc.Get("Login_Error_MissingFields");
            return;
        }
        ErrorMessage = null;
        InfoMessage = null;
        IsBusy = true;
        try
        {
            // Both fields are trimmed before sending, so surrounding spaces never reach the
            // server.
            var result = await ApiClient.LoginAsync(Username.Trim(), Pin.Trim());
            // There is no default branch, so any other result variant leaves both messages cleared
            // and raises nothing.
            switch (result)
            {
                case LoginResult.Success s:
                    // "Remember me" persists the token; otherwise any stored token is cleared.
                    if (RememberMe) SessionStore.SaveToken(s.Token); else SessionStore.Clear();
                    LoggedIn?.Invoke(s.Token);
                    break;
                case LoginResult.Locked l:
                    // Integer division turns seconds into whole minutes: 150 seconds shows 2, and
                    // anything under 60 shows 0.
                    ErrorMessage = Loc.Format("Login_Error_Locked", l.RetryAfterSeconds / 60);
                    break;
                case LoginResult.Expired:
                    ErrorMessage = Loc.Get("Login_Error_Expired");
                    break;
                case LoginResult.Invalid:
                    ErrorMessage = Loc.Get("Login_Error_InvalidCredentials");
                    break;
                case LoginResult.NetworkError ne:
                    ErrorMessage = Loc.Format("Login_Error_Network", ne.Message);
                    break;
            }
        }
        finally
        {
            // This runs even if the API call throws, so the busy state cannot stay stuck on.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ForgotPinAsync()
    {
        if (string.IsNullOrWhiteSpace(Username)) { ErrorMessage = Loc.Get("Login_Error_NoUsername"); return; }
        ErrorMessage = null;
        InfoMessage = null;
        IsBusy = true;
        try
        {
            var result = await ApiClient.ForgotPinAsync(Username.Trim());
            // The rate-limit wait is passed in raw seconds, unlike the login lock message, which
            // uses minutes.
            InfoMessage = result switch
            {
                ForgotPinResult.Sent => Loc.Get("Login_Info_PinSent"),
                ForgotPinResult.UsernameNotFound => null,
                ForgotPinResult.RateLimited rl => Loc.Format("Login_Error_RateLimited", rl.RetryAfterSeconds),
                ForgotPinResult.SendFailed => Loc.Get("Login_Error_SendFailed"),
                ForgotPinResult.NetworkError ne => Loc.Format("Login_Error_Network", ne.Message),
                _ => null,
            };
            // UsernameNotFound sets InfoMessage to null above, so this line makes that case show
            // as an error instead of info.
            if (result is ForgotPinResult.UsernameNotFound) ErrorMessage = Loc.Get("Login_Error_UsernameNotFound");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
