/*
 * Holds compile-time constants for the API base address and the platform identifier.
 */
namespace ZalmeRa.App;

/// <summary>
/// Build-time configuration.
/// </summary>
public static class Config
{
    public const string ApiBaseUrl = "https://api.service.example";
    public const string Platform = "windows";
}
