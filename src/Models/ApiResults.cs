/*
 * Outcome types for login, PIN change and forgot-PIN calls; each abstract record nests sealed
 * records, one per outcome, so callers can pattern-match on the case and read only its data.
 */
namespace ZalmeRa.App.Models;

public abstract record LoginResult
{
    public sealed record Success(string Token) : LoginResult;
    public sealed record Locked(int RetryAfterSeconds) : LoginResult;
    public sealed record Invalid(string Message) : LoginResult;
    /// <summary>
    /// Expired carries no data and exists only for login, not PIN change.
    /// </summary>
    public sealed record Expired() : LoginResult;
    public sealed record NetworkError(string Message) : LoginResult;
}

public abstract record ChangePinResult
{
    public sealed record Success() : ChangePinResult;
    public sealed record Locked(int RetryAfterSeconds) : ChangePinResult;
    public sealed record Invalid(string Message) : ChangePinResult;
    public sealed record NetworkError(string Message) : ChangePinResult;
}

public abstract record ForgotPinResult
{
    public sealed record Sent() : ForgotPinResult;
    public sealed record UsernameNotFound() : ForgotPinResult;
    /// <summary>
    /// Retry delay is in whole seconds.
    /// </summary>
    public sealed record RateLimited(int RetryAfterSeconds) : ForgotPinResult;
    public sealed record SendFailed() : ForgotPinResult;
    public sealed record NetworkError(string Message) : ForgotPinResult;
}
