/*
 * Downloads a subscription over HTTP, reads metadata from the response headers into the result's
 * Info, and passes the body to SubscriptionParser. FetchAsync sends a single GET with the current
 * UserAgent and optional device headers. FetchWithUserAgentFallbackAsync repeats it for each entry
 * in CandidateUserAgents, setting the shared UserAgent property each time, until a response has
 * servers that IsBlockedStub does not reject. UserAgent therefore stays at the last value tried
 * after the loop, and later FetchAsync calls on the same instance use it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RalmeBex.Core.Models;
using RalmeBex.Core.Util;

namespace RalmeBex.Core.Subscription;

/// <summary>
/// HTTP-клиент подписок. По умолчанию маскируется под Happ (как Hiddify/v2rayN), так как
/// многие панели управления возвращают заглушку-ошибку для неизвестных клиентов.
/// </summary>
public sealed class SubscriptionClient : IDisposable
{
    /// <summary>
    /// Created in the constructor and released in Dispose.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>Кандидаты UA для fallback.</summary>
    public static readonly string[] CandidateUserAgents =
    {
        "Happ/1.11.0",
        "v2rayNG/1.9.16",
        "v2rayN/7.8",
        "Streisand",
        "sing-box/1.11.0",
        "Hiddify/2.0.0",
        "Clash-verge/1.7.7",
        "ClashMetaForAndroid/2.11.0",
    };

    /// <summary>
    /// The default matches the first entry of CandidateUserAgents.
    /// </summary>
    public string UserAgent { get; set; } = "Happ/1.11.0";
    public bool SendDeviceHeaders { get; set; } = true;
    public string DeviceOs { get; set; } = "Windows";
    /// <summary>
    /// An OS build number of 22000 or higher is reported as "11", anything lower as "10".
    /// </summary>
    public string DeviceOsVersion { get; set; } = Environment.OSVersion.Version.Build >= 22000 ? "11" : "10";
    public string DeviceModel { get; set; } = "RalmeBex-PC";

    public SubscriptionClient(HttpMessageHandler? handler = null)
    {
        // The default handler accepts any supported compression and follows up to 5 redirects. The
        // HttpClient created from it disposes the handler along with itself.
        handler ??= new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<SubscriptionResult> FetchAsync(string url, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.ParseAdd(UserAgent);
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Accept.ParseAdd("text/plain");
        req.Headers.Accept.ParseAdd("*/*");
        if (SendDeviceHeaders)
        {
            // TryAddWithoutValidation adds these custom headers without the format checks that
            // typed header APIs apply.
            req.Headers.TryAddWithoutValidation("x-hwid", DeviceId.Get());
            req.Headers.TryAddWithoutValidation("x-device-os", DeviceOs);
            req.Headers.TryAddWithoutValidation("x-ver-os", DeviceOsVersion);
            req.Headers.TryAddWithoutValidation("x-device-model", DeviceModel);
        }

        // ResponseContentRead buffers the whole body before returning, so the 30-second timeout
        // also covers the download.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        // A non-2xx status throws HttpRequestException, which the fallback loop records before
        // trying the next user agent.
        resp.EnsureSuccessStatusCode();

        var body = await resp.Content.ReadAsStringAsync(ct);
        var result = new SubscriptionResult { SourceUrl = url };

        // Headers are read before the body is parsed, so inline "#key: value" lines in the body
        // can overwrite the same Info fields.
        ReadHeaders(resp, result.Info);
        SubscriptionParser.ParseBody(body, result);
        return result;
    }

    /// <summary>
    /// Перебирает UA-кандидатов пока панель не отдаст живые серверы. Останавливается
    /// на первом UA со серверами.
    /// </summary>
    public async Task<SubscriptionResult> FetchWithUserAgentFallbackAsync(string url, CancellationToken ct = default)
    {
        // last holds the most recent response that arrived, even one that looked blocked. That
        // response is returned instead of an error when no user agent produces live servers.
        SubscriptionResult? last = null;
        Exception? lastError = null;

        foreach (var ua in CandidateUserAgents)
        {
            UserAgent = ua;
            try
            {
                var r = await FetchAsync(url, ct);
                last = r;
                if (r.Servers.Count > 0 && !IsBlockedStub(r))
                {
                    r.UsedUserAgent = ua;
                    return r;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                lastError = ex;
            }
        }

        // If no user agent got any response, the last error is rethrown. Otherwise the last
        // response is returned with LooksBlocked set.
        if (last is null) throw lastError ?? new InvalidOperationException("не удалось загрузить подписку");
        last.LooksBlocked = true;
        return last;
    }

    /// <summary>
    /// Панель часто отвечает HTTP 200, но вместо серверов отдаёт одну заглушку,
    /// говорящую что клиент не поддерживается. Ловим её, чтобы перебрать UA.
    /// </summary>
    public static bool IsBlockedStub(SubscriptionResult r)
    {
        // An empty list counts as blocked. Otherwise the result is blocked only when every server
        // is a stub, so a single real server clears it.
        if (r.Servers.Count == 0) return true;
        return r.Servers.All(IsStubServer);
    }

    private static bool IsStubServer(ServerProfile s)
    {
        var addrBad = s.Address is "0.0.0.0" or "127.0.0.1" or "" || s.Port is 0 or 1;
        var nameBad = BlockedNameKeywords.Any(k =>
            s.Name.Contains(k, StringComparison.OrdinalIgnoreCase));
        return addrBad || nameBad;
    }

    private static readonly string[] BlockedNameKeywords =
    {
        "не поддерж", "unsupported", "not support",
        "обнови", "update your", "please update", "please use", "используйте",
        "banned", "заблокирован", "not allowed", "invalid client",
    };

    private static void ReadHeaders(HttpResponseMessage resp, SubscriptionInfo info)
    {
        if (TryHeader(resp, "subscription-userinfo", out var ui))
            SubscriptionParser.ApplyUserInfo(ui, info);

        if (TryHeader(resp, "profile-title", out var title))
            info.Title = Base64Util.DecodeMaybeBase64(title);

        if (TryHeader(resp, "announce", out var ann))
            info.Announce = Base64Util.DecodeMaybeBase64(ann);

        if (TryHeader(resp, "support-url", out var su)) info.SupportUrl = su;
        if (TryHeader(resp, "profile-web-page-url", out var wp)) info.WebPageUrl = wp;

        // The interval must parse as a whole number after trimming. Otherwise UpdateIntervalHours
        // is left unchanged.
        if (TryHeader(resp, "profile-update-interval", out var interval) &&
            int.TryParse(interval.Trim(), out var hours))
            info.UpdateIntervalHours = hours;
    }

    /// <summary>
    /// Checks the response headers first, then the content headers. Multiple values are joined with
    /// ';', so a split userinfo header still parses. A value that is blank after trimming counts as
    /// absent.
    /// </summary>
    private static bool TryHeader(HttpResponseMessage resp, string name, out string value)
    {
        value = "";
        if (resp.Headers.TryGetValues(name, out var vals) ||
            resp.Content.Headers.TryGetValues(name, out vals))
        {
            value = string.Join(";", vals).Trim();
            return value.Length > 0;
        }
        return false;
    }

    public void Dispose() => _http.Dispose();
}
