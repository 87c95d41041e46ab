/*
 * Finds and downloads a newer installer for the app. CheckAsync reads the manifest source first
 * and turns to the GitHub release API only when that read throws something other than
 * cancellation. Both sources are parsed into an UpdateInfo, and Newer then drops it unless its
 * version is above the installed one. DownloadInstallerAsync streams the chosen installer to the
 * temp folder, hashing it as it goes, and checks the hash against the manifest's SHA-256 when one
 * is given. One HttpClient, set up in the constructor, serves every request and is released by
 * Dispose.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalmeBex.Core.Update;

/// <summary>
/// A newer build of the app.
/// </summary>
public sealed class UpdateInfo
{
    /// <summary>Version of the release.</summary>
    public required Version Version { get; init; }

    /// <summary>Direct URL of the setup installer.</summary>
    public required string DownloadUrl { get; init; }

    /// <summary>The release page.</summary>
    public required string ReleaseUrl { get; init; }

    /// <summary>Expected hex SHA-256 of the installer, when the manifest provides one.</summary>
    public string? Sha256 { get; init; }
}

/// <summary>
/// Looks for a newer build. The manifest on the download server is checked first; GitHub is
/// the fallback when the manifest can't be fetched or read. No authentication needed.
/// </summary>
public sealed class UpdateChecker : IDisposable
{
    public const string ManifestUrl = "https://download.example/app/windows/latest.json";
    public const string ReleaseApi = "https://api.github.com/repos/example-owner/app-releases/releases/tags/ci-latest";

    private readonly HttpClient _http;
    private readonly string _manifestUrl;
    private readonly string _releaseApi;

    /// <summary>Injectable handler keeps the HTTP side testable without a network.</summary>
    public UpdateChecker(HttpMessageHandler? handler = null,
        string manifestUrl = ManifestUrl, string releaseApiUrl = ReleaseApi)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RalmeBex-Updater");
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json, application/vnd.github+json");
        // The request headers ask caches along the way not to answer with a stored copy, so a
        // check sees the current latest.json or release.
        _http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        _manifestUrl = manifestUrl;
        _releaseApi = releaseApiUrl;
    }

    /// <summary>Returns the update, or null when installed is current.</summary>
    public async Task<UpdateInfo?> CheckAsync(Version current, CancellationToken ct = default)
    {
        // Holds the manifest failure so that, if GitHub also fails, both exceptions are reported
        // together.
        Exception? first;
        try
        {
            // A manifest that parses but lacks a usable version or url gives null here, which
            // returns "no update" without trying GitHub. Only an exception falls through.
            return Newer(await CheckManifestAsync(ct), current);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            first = ex;
        }

        try
        {
            return Newer(await CheckGitHubAsync(ct), current);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by both filters, so it reaches the caller unwrapped instead
            // of inside this AggregateException.
            throw new AggregateException("Update sources unavailable.", first, ex);
        }
    }

    private static UpdateInfo? Newer(UpdateInfo? info, Version current)
        => info is not null && info.Version > current ? info : null;

    // ---- manifest: {"version":"1.0.47.0","url":".../setup.exe","page":".../release"} ----

    private async Task<UpdateInfo?> CheckManifestAsync(CancellationToken ct)
    {
        var json = await _http.GetStringAsync(_manifestUrl, ct);
        return ParseManifest(json);
    }

    public static UpdateInfo? ParseManifest(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // GetString throws when "version" is not a JSON string. CheckAsync catches that and falls
        // back to GitHub.
        var version = ParseVersion(root.TryGetProperty("version", out var v) ? v.GetString() : null);
        var url = root.TryGetProperty("url", out var u) ? u.GetString() : null;
        if (version is null || string.IsNullOrWhiteSpace(url))
            return null;
        // Without a "page" entry, ReleaseUrl falls back to the download URL.
        var page = root.TryGetProperty("page", out var p) ? p.GetString() : null;
        return new UpdateInfo
        {
            Version = version,
            DownloadUrl = url,
            ReleaseUrl = page ?? url,
            Sha256 = root.TryGetProperty("sha256", out var s) ? s.GetString() : null,
        };
    }

    // ---- GitHub release: its `name` carries the version and the installer is one of
    //      its assets. ----

    private async Task<UpdateInfo?> CheckGitHubAsync(CancellationToken ct)
    {
        var json = await _http.GetStringAsync(_releaseApi, ct);
        return ParseRelease(json);
    }

    public static UpdateInfo? ParseRelease(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var release = doc.RootElement;
        // The version comes from text inside the release name, so a name such as "Build 1.0.48"
        // gives 1.0.48.
        var version = ParseVersion(release.TryGetProperty("name", out var n) ? n.GetString() : null);
        if (version is null) return null;

        var url = FindInstallerAsset(release);
        if (url is null) return null;

        return new UpdateInfo
        {
            Version = version,
            DownloadUrl = url,
            ReleaseUrl = release.TryGetProperty("html_url", out var h) ? h.GetString() ?? "" : "",
        };
    }

    /// <summary>Downloads the installer to the temp folder, reporting fraction complete.</summary>
    public async Task<string> DownloadInstallerAsync(UpdateInfo info,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var path = Path.Combine(Path.GetTempPath(), $"RalmeBex-Setup-{info.Version}.exe");
        // ResponseHeadersRead returns once the headers arrive, so the body is read piece by piece
        // and progress can be reported while it downloads.
        using var resp = await _http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // ContentLength is -1 when the server sends no length, and the check below then skips
        // every progress report.
        var total = resp.Content.Headers.ContentLength ?? -1;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        using var sha = SHA256.Create();
        await using (var dst = File.Create(path))
        {
            var buffer = new byte[81920];
            long read = 0;
            int got;
            while ((got = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, got), ct);
                // The hash takes the same bytes that were just written, so it matches the file
                // without reading it again.
                sha.TransformBlock(buffer, 0, got, null, 0);
                read += got;
                // For example, 40960 bytes read of 81920 reports 0.5.
                if (total > 0) progress?.Report((double)read / total);
            }
            // Finishing the hash is what makes sha.Hash readable. This happens inside the block,
            // so the file is closed before the possible delete below.
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        }

        // An installer whose checksum doesn't match is a corrupt download, not an update.
        if (!string.IsNullOrWhiteSpace(info.Sha256)
            && !Convert.ToHexString(sha.Hash!).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Removes the mismatched file so it cannot be run later.
            File.Delete(path);
            throw new InvalidDataException("Installer checksum mismatch.");
        }
        return path;
    }

    // ---- parsing ----

    /// <summary>Reads the numeric version from a release asset name (or any text).</summary>
    private static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var match = Regex.Match(text, @"\d+\.\d+\.\d+(\.\d+)?");
        return match.Success && Version.TryParse(match.Value, out var v) ? v : null;
    }

    private static string? FindInstallerAsset(JsonElement release)
    {
        // Without an assets array there is no installer, and ParseRelease returns null.
        if (!release.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array)
            return null;
        string? picked = null;
        Version? pickedV = null;
        foreach (var a in assets.EnumerateArray())
        {
            var name = a.TryGetProperty("name", out var n) ? n.GetString() : null;
            if (name is null || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
            if (!a.TryGetProperty("browser_download_url", out var u)) continue;
            // An .exe with no version in its name counts as 0.0.0, so any versioned installer
            // outranks it. On a tie the earlier asset is kept, since only a strictly greater
            // version replaces it.
            var v = ParseVersion(name) ?? new Version(0, 0, 0);
            if (pickedV is null || v > pickedV) { pickedV = v; picked = u.GetString(); }
        }
        return picked;
    }

    public void Dispose() => _http.Dispose();
}
