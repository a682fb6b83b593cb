namespace ZalmeRa.App;

public static class Config
{
    /// <summary>
    /// Consts compile into callers, so changing this needs every referencing assembly rebuilt.
    /// </summary>
    public const string ApiBaseUrl = "https://app-api.vpn-provider.example";
    public const string Platform = "linux";
}
