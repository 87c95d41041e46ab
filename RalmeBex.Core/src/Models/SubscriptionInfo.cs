namespace RalmeBex.Core.Models;

/// <summary>What a subscription's headers and meta lines tell: quota, expiry and links.</summary>
public sealed class SubscriptionInfo
{
    public long Upload { get; set; }
    public long Download { get; set; }
    public long Total { get; set; }
    public long ExpireUnix { get; set; }
    public string? Title { get; set; }
    public string? Announce { get; set; }
    public string? SupportUrl { get; set; }
    public string? WebPageUrl { get; set; }
    public int? UpdateIntervalHours { get; set; }

    public long Used => Upload + Download;
    public long Remaining => Math.Max(0, Total - Used);
    public DateTimeOffset? Expiry => ExpireUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(ExpireUnix) : null;
    public bool IsExpired => Expiry is { } e && e <= DateTimeOffset.UtcNow;
}

public sealed class SubscriptionResult
{
    public string SourceUrl { get; set; } = "";
    public SubscriptionInfo Info { get; } = new();
    public List<ServerProfile> Servers { get; } = new();
    public string? UsedUserAgent { get; set; }
    public bool LooksBlocked { get; set; }
}
