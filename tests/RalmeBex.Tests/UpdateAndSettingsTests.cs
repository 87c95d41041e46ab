/*
 * Tests for update checking and settings persistence. The update checker gets canned HTTP
 * responses from a handler lambda, so these tests can check three things without a network: that
 * an unreadable manifest falls back to a release API, that a downloaded installer is checked
 * against its SHA-256 digest, and that the app config survives a JSON round trip while corrupt or
 * null files load defaults.
 */
using System.Net;
using System.Text;
using RalmeBex.Core;
using RalmeBex.Core.Models;
using RalmeBex.Core.Update;

namespace RalmeBex.Tests;

public sealed class UpdateAndSettingsTests
{
    private static HttpResponseMessage Ok(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body) };

    [Fact]
    public async Task UpdateChecker_BrokenManifest_FallsBackToRelease()
    {
        // The manifest host answers with invalid JSON and every other host with a release
        // document. The expected results show the checker fell back to the release and chose the
        // 1.2.3 setup asset, not the 1.2.2 one or notes.txt.
        using var checker = new UpdateChecker(new AnswerHandler(req => req.RequestUri!.Host == "manifest.example"
                ? Ok("{ not json")
                : Ok("""
                    {"name":"RalmeBex 1.2.3","html_url":"https://rel.example/page","assets":[
                      {"name":"RalmeBex-Setup-1.2.2.exe","browser_download_url":"https://rel.example/old.exe"},
                      {"name":"RalmeBex-Setup-1.2.3.exe","browser_download_url":"https://rel.example/new.exe"},
                      {"name":"notes.txt","browser_download_url":"https://rel.example/notes.txt"}]}
                    """)),
            manifestUrl: "https://manifest.example/latest.json", releaseApiUrl: "https://api.example/release");

        var info = await checker.CheckAsync(new Version(1, 2, 0));
        Assert.Equal((new Version(1, 2, 3), "https://rel.example/new.exe", "https://rel.example/page"), (info!.Version, info.DownloadUrl, info.ReleaseUrl));
        // When the installed version equals the latest version, no update is reported.
        Assert.Null(await checker.CheckAsync(new Version(1, 2, 3)));
    }

    [Fact]
    public async Task UpdateChecker_Download_ChecksSha256()
    {
        var payload = Encoding.ASCII.GetBytes("installer bytes");
        using var checker = new UpdateChecker(new AnswerHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(payload) }));
        // The digest is the lowercase hex SHA-256 of exactly the bytes the handler serves, so this
        // download should pass verification.
        var good = new UpdateInfo
        {
            Version = new Version(9, 9, 9, 1), DownloadUrl = "https://rel.example/a.exe", ReleaseUrl = "",
            Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload)).ToLowerInvariant(),
        };
        var path = await checker.DownloadInstallerAsync(good);
        Assert.Equal(payload, await File.ReadAllBytesAsync(path));

        // A digest that differs from the payload's must raise InvalidDataException, and afterwards
        // no file remains at the earlier download path.
        var bad = new UpdateInfo { Version = good.Version, DownloadUrl = good.DownloadUrl, ReleaseUrl = "", Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => checker.DownloadInstallerAsync(bad));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void AppConfig_SaveLoad_AndCorruptFileGivesDefaults()
    {
        // The "sub" directory does not exist yet, so saving succeeds only if Save creates missing
        // parent directories.
        var path = Path.Combine(Directory.CreateTempSubdirectory("ralmebex-cfg").FullName, "sub", "config.json");
        var cfg = new AppConfig { SelectedServerId = "abc", KillSwitch = true, CloseToTray = false };
        cfg.Subscriptions.Add(new AppConfig.SubscriptionEntry { Url = "https://sub.example/x", UserAgent = "v2rayN/7.8" });
        cfg.SplitTunnel.Mode = SplitTunnelMode.OnlyListed;
        // Normalization reduces this full path without an extension to the bare name Telegram.exe,
        // as the assertion after reloading shows.
        cfg.SplitTunnel.Apps.Add(SplitTunnelConfig.NormalizeProcessName(@"C:\Program Files\Telegram\Telegram"));
        cfg.Save(path);

        var back = AppConfig.Load(path);
        // AutoUpdateSubscriptions is never set here but reads back true, so it defaults to true.
        Assert.Equal(("abc", true, false, true), (back.SelectedServerId, back.KillSwitch, back.CloseToTray, back.AutoUpdateSubscriptions));
        Assert.Equal("v2rayN/7.8", back.Subscriptions.Single().UserAgent);
        Assert.Equal((SplitTunnelMode.OnlyListed, "Telegram.exe", true), (back.SplitTunnel.Mode, back.SplitTunnel.Apps.Single(), back.SplitTunnel.IsActive));

        // Malformed JSON loads a default config instead of throwing, and a literal null document
        // does the same.
        File.WriteAllText(path, "{ corrupt");
        var fresh = AppConfig.Load(path);
        Assert.Equal((null, true, 0), (fresh.SelectedServerId, fresh.CloseToTray, fresh.Subscriptions.Count));
        File.WriteAllText(path, "null");
        Assert.True(AppConfig.Load(path).AutoUpdateSubscriptions);
    }
}
