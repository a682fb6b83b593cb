namespace ZalmeRa.App;

public static class Config
{
    /// <summary>
    /// Consts compile into callers, so changing this needs every referencing assembly rebuilt.
    /// </summary>
    public const string ApiBaseUrl = "https://app-api.vpn-provider.example";
    public const string Platform = "linux";

    /// <summary>The API base in use: CC_API_BASE_URL, when set, replaces <see cref="ApiBaseUrl"/>.</summary>
    public static string ApiBase =>
        (Environment.GetEnvironmentVariable("CC_API_BASE_URL") is { Length: > 0 } url ? url : ApiBaseUrl).TrimEnd('/');
}
