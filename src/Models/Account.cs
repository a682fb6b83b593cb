namespace ZalmeRa.App.Models;

/// <summary>Traffic in bytes and the expiry in Unix seconds, from the subscription-userinfo header.</summary>
public record UsageInfo(long UploadBytes, long DownloadBytes, long TotalBytes, long ExpireEpoch);

public record AppVersionInfo(int VersionCode, string VersionName, string DownloadUrl);

public record AppConfig(string ServerNameStyle);

public record Subscription(string Username, string SubUrl, string? Pin);

public record SubscriptionsResponse(List<Subscription> Subscriptions, string ReferralLink);
