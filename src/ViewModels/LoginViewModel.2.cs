using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalmeRa.App.Models;
using ZalmeRa.App.Services;

namespace ZalmeRa.App.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// Raised after a confirmed successful login, with the session token.
    /// </summary>
    public event Action<string>? LoggedIn;

    [ObservableProperty]
    private string _username = "";

    [ObservableProperty]
    private string _pin = "";

    [ObservableProperty]
    private bool _rememberMe;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _infoMessage;

    [RelayCommand]
    private async Task LoginAsync()
    {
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
            // server; the whitespace check above keeps either value from being empty after
            // trimming.
            var result = await ApiClient.LoginAsync(Username.Trim(), Pin.Trim());
            switch (result)
            {
                case LoginResult.Success success:
                    // A login without "remember me" clears any stored token, so an earlier saved
                    // session does not survive this sign-in.
                    if (RememberMe) SessionStore.SaveToken(success.Token);
                    else SessionStore.Clear();
                    LoggedIn?.Invoke(success.Token);
                    break;
                case LoginResult.Locked locked:
                    // The lock duration is shown in whole minutes using integer division, so 90
                    // seconds shows as 1 and anything under 60 shows as 0.
                    ErrorMessage = Loc.Format("Login_Error_Locked", locked.RetryAfterSeconds / 60);
                    break;
                case LoginResult.Expired:
                    ErrorMessage = Loc.Get("Login_Error_Expired");
                    break;
                case LoginResult.Invalid:
                    ErrorMessage = Loc.Get("Login_Error_InvalidCredentials");
                    break;
                case LoginResult.NetworkError err:
                    ErrorMessage = Loc.Format("Login_Error_Network", err.Message);
                    break;
            }
        }
        finally
        {
            // Runs on every exit path, including a thrown exception, so the busy state never stays
            // set.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ForgotPinAsync()
    {
        if (string.IsNullOrWhiteSpace(Username))
        {
            ErrorMessage = Loc.Get("Login_Error_NoUsername");
            return;
        }

        ErrorMessage = null;
        InfoMessage = null;
        IsBusy = true;
        try
        {
            var result = await ApiClient.ForgotPinAsync(Username.Trim());
            // The rate-limit and failure texts go into InfoMessage, not ErrorMessage; an unknown
            // username yields null here and is reported through ErrorMessage below.
            InfoMessage = result switch
            {
                ForgotPinResult.Sent => Loc.Get("Login_Info_PinSent"),
                ForgotPinResult.UsernameNotFound => null,
                ForgotPinResult.RateLimited rl => Loc.Format("Login_Error_RateLimited", rl.RetryAfterSeconds),
                ForgotPinResult.SendFailed => Loc.Get("Login_Error_SendFailed"),
                ForgotPinResult.NetworkError err => Loc.Format("Login_Error_Network", err.Message),
                _ => null,
            };
            if (result is ForgotPinResult.UsernameNotFound)
            {
                ErrorMessage = Loc.Get("Login_Error_UsernameNotFound");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }
}
