using System.Net;
using System.Net.Http;

namespace RalmeBex.Core;

/// <summary>
/// Determines whether the tunnel is *really* carrying the user's traffic: an IP lookup over
/// the local proxy alone will happily return an address even when system traffic still goes
/// direct, so the system (non-proxy) egress is compared as well.
/// </summary>
public sealed class ConnectivityVerifier : IDisposable
{
    private static readonly string TracePrimary =
        Environment.GetEnvironmentVariable("RALMEBEX_TRACE_URL") ?? "https://1.1.1.1/cdn-cgi/trace";
    private const string TraceFallback = "https://www.cloudflare.com/cdn-cgi/trace";
    private const string PlainFallback = "https://api.ipify.org";
    private readonly HttpClient _viaProxy;
    private readonly HttpClient _viaSystem;

    public ConnectivityVerifier(int httpProxyPort)
    {
        _viaProxy = new HttpClient(new HttpClientHandler
        {
            Proxy = new WebProxy($"http://127.0.0.1:{httpProxyPort}"),
            UseProxy = true,
        })
        {
            Timeout = TimeSpan.FromSeconds(3),
        };

        _viaSystem = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            Timeout = TimeSpan.FromSeconds(3),
        };
    }

    /// <summary>The system (non-VPN) egress IP — the visible baseline before connect.</summary>
    public async Task<string?> GetSystemIpAsync(CancellationToken ct = default) =>
        await GetIpAsync(_viaSystem, ct);

    /// <summary>
    /// Waits until system traffic visibly leaves through the tunnel, and returns that egress
    /// address. <paramref name="ispBaselineIp"/>: the pre-connect (ISP) egress. When it's known,
    /// an egress different from it is the proof the tunnel works; otherwise the system egress
    /// must match the address seen through the proxy. <paramref name="log"/> reports each
    /// poll's observations.
    /// </summary>
    public async Task<string?> WaitUntilTunnelEffectiveAsync(
        string? ispBaselineIp, TimeSpan timeout, Action<string>? log, CancellationToken ct = default)
    {
        // TickCount64 is monotonic, so a wall-clock change during the wait cannot stretch or cut
        // the deadline.
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        // Fetched once up front; refetched per poll only while still unknown.
        var vpnIp = await GetIpAsync(_viaProxy, ct);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var systemIp = await GetIpAsync(_viaSystem, ct);
            if (systemIp != null)
            {
                // With a known baseline, any answer that differs from the ISP address counts as
                // proof, even if the proxy lookup never succeeded.
                if (ispBaselineIp != null
                    && !string.Equals(systemIp, ispBaselineIp, StringComparison.Ordinal))
                {
                    return systemIp;
                }
                // Without a baseline, proof needs a proxy address that the system egress matches
                // exactly; a null vpnIp can never satisfy this.
                if (ispBaselineIp == null && vpnIp != null
                    && string.Equals(systemIp, vpnIp, StringComparison.Ordinal))
                {
                    return systemIp;
                }
            }
            log?.Invoke($"[verify] система={systemIp ?? "нет ответа"} · VPN={vpnIp ?? "?"} · базовый(ISP)={ispBaselineIp ?? "?"}");
            // The deadline is checked only after a full poll, so even a zero timeout performs one
            // attempt. A poll can overrun the deadline by several request timeouts.
            if (Environment.TickCount64 >= deadline)
            {
                return null;
            }
            await Task.Delay(400, ct);
            // The proxy address is re-queried only while unknown. Once found it is kept, so a
            // later change of proxy egress is not seen.
            if (vpnIp == null)
            {
                vpnIp = await GetIpAsync(_viaProxy, ct);
            }
        }
    }

    /// <summary>
    /// Waits for the freshly started core to answer on its local proxy and returns the
    /// egress address seen through it.
    /// </summary>
    public async Task<string?> WaitProxyReachableAsync(
        TimeSpan timeout, Action<string>? log = null, CancellationToken ct = default)
    {
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var ip = await GetIpAsync(_viaProxy, ct);
            if (ip != null)
            {
                return ip;
            }
            // Checked after the attempt, so at least one request is always made.
            if (Environment.TickCount64 >= deadline)
            {
                return null;
            }
            log?.Invoke("[verify] сервер пока не отвечает — пробую ещё раз…");
            await Task.Delay(500, ct);
        }
    }

    private static async Task<string?> GetIpAsync(HttpClient client, CancellationToken ct)
    {
        // Tried in order, each with the 3 s client timeout. One failed lookup can therefore take
        // about 9 s before null is returned.
        var primary = await GetFromTraceAsync(client, TracePrimary, ct);
        if (primary != null)
        {
            return primary;
        }

        var trace = await GetFromTraceAsync(client, TraceFallback, ct);
        if (trace != null)
        {
            return trace;
        }

        try
        {
            var raw = (await client.GetStringAsync(PlainFallback, ct)).Trim();
            return IPAddress.TryParse(raw, out _) ? raw : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    private static async Task<string?> GetFromTraceAsync(
        HttpClient client, string url, CancellationToken ct)
    {
        try
        {
            var trace = await client.GetStringAsync(url, ct);
            foreach (var line in trace.Split('\n'))
            {
                if (line.StartsWith("ip=", StringComparison.Ordinal))
                {
                    var ip = line[3..].Trim();
                    // Only a parseable address is returned, so a malformed ip= line falls through
                    // to the next line or source.
                    if (IPAddress.TryParse(ip, out _))
                    {
                        return ip;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // fall through
        }

        return null;
    }

    public void Dispose()
    {
        _viaProxy.Dispose();
        _viaSystem.Dispose();
    }
}
