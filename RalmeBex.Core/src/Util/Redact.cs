namespace RalmeBex.Core.Util;

public static class Redact
{
    /// <summary>A subscription address for the log: scheme and host only, the secret path and query hidden.</summary>
    public static string Url(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ? $"{uri.Scheme}://{uri.Authority}/…" : "…";
}
