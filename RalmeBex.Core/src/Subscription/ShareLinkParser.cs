/*
 * Turns one share-link line into a ServerProfile by choosing a protocol parser from the scheme
 * prefix, and returns null for blank, unknown or malformed input. The URI-shaped schemes (vless,
 * trojan, hysteria2/hy2) go through SplitUri, which removes the #fragment as the display name
 * before System.Uri parses the rest, and then read query parameters. vmess carries a base64 JSON
 * object instead, and ss is split by hand. ApplyStreamSettings maps the shared transport and TLS
 * query keys and runs after the base fields are set. Every profile keeps the original text in
 * RawLink.
 */
using System;
using System.Text.Json;
using RalmeBex.Core.Models;
using RalmeBex.Core.Util;

namespace RalmeBex.Core.Subscription;

/// <summary>Parses standard share links into ServerProfile.</summary>
public static class ShareLinkParser
{
    /// <summary>
    /// Whitespace is trimmed before the scheme test, and scheme matching ignores case. Any
    /// exception from a protocol parser, such as a bad URI, base64, JSON or an out-of-range slice,
    /// is swallowed, so one bad line yields null instead of an exception for the caller.
    /// </summary>
    public static ServerProfile? Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        try
        {
            if (raw.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)) return ParseVless(raw);
            if (raw.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase)) return ParseVmess(raw);
            if (raw.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase)) return ParseTrojan(raw);
            if (raw.StartsWith("ss://", StringComparison.OrdinalIgnoreCase)) return ParseShadowsocks(raw);
            if (raw.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase)) return ParseHysteria2(raw);
        }
        catch { /* unparseable */ }
        return null;
    }

    private static ServerProfile ParseVless(string link)
    {
        // The UUID sits in the URI userinfo and is percent-decoded. A missing encryption parameter
        // becomes "none" and a missing flow becomes empty.
        var (uri, name) = SplitUri(link);
        var q = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var p = new ServerProfile
        {
            Protocol = ProxyProtocol.Vless,
            Address = uri.Host,
            Port = uri.Port,
            Id_Or_Password = Uri.UnescapeDataString(uri.UserInfo),
            Name = name,
            Encryption = q["encryption"] ?? "none",
            Flow = q["flow"] ?? "",
            RawLink = link,
        };
        // This runs after the initializer, so type and security from the query replace earlier
        // values. When those keys are absent, Network and Security keep what they had.
        ApplyStreamSettings(p, q);
        return p;
    }

    private static ServerProfile ParseVmess(string link)
    {
        var b64 = link["vmess://".Length..];
        var json = Base64Util.TryDecodeString(b64) ?? throw new FormatException("vmess payload is not base64 json");
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // Reads a JSON field as text. String values are taken as-is, numbers and other kinds use
        // their raw JSON text, and missing fields become "". So both 443 and "443" give "443" for
        // the TryParse below.
        string S(string n) => r.TryGetProperty(n, out var el)
            ? (el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : el.ToString())
            : "";

        // A missing or non-numeric port or aid leaves 0 instead of failing.
        int.TryParse(S("port"), out var port);
        int.TryParse(S("aid"), out var aid);

        // The "tls" field supplies the security mode and "type" the header type. Both Path and
        // ServiceName are filled from "path".
        var p = new ServerProfile
        {
            Protocol = ProxyProtocol.Vmess,
            Address = S("add"),
            Port = port,
            Id_Or_Password = S("id"),
            AlterId = aid,
            Name = S("ps"),
            Network = Empty(S("net"), "tcp"),
            Security = Empty(S("tls"), "none"),
            Sni = S("sni"),
            Host = S("host"),
            Path = S("path"),
            HeaderType = S("type"),
            Alpn = S("alpn"),
            Fingerprint = S("fp"),
            ServiceName = S("path"),
            RawLink = link,
        };
        if (p.Security == "") p.Security = "none";
        return p;
    }

    private static ServerProfile ParseTrojan(string link)
    {
        var (uri, name) = SplitUri(link);
        var q = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var p = new ServerProfile
        {
            Protocol = ProxyProtocol.Trojan,
            Address = uri.Host,
            Port = uri.Port,
            Id_Or_Password = Uri.UnescapeDataString(uri.UserInfo),
            Name = name,
            RawLink = link,
        };
        ApplyStreamSettings(p, q);
        // Trojan defaults to TLS: an absent or explicit security=none becomes "tls".
        if (p.Security is "none" or "") p.Security = "tls";
        return p;
    }

    private static ServerProfile ParseShadowsocks(string link)
    {
        var body = link["ss://".Length..];
        var name = "";
        var hash = body.IndexOf('#');
        if (hash >= 0) { name = Uri.UnescapeDataString(body[(hash + 1)..]); body = body[..hash]; }

        string method, password, host;
        int port;

        // optional plugin query (SIP002)
        var plugin = "";
        // Everything after '?' is kept as a query string. In the example above plugin becomes
        // "plugin=p" and body becomes "<b64>@host:8388/". SplitHostPort later removes the trailing
        // '/'.
        var qIdx = body.IndexOf('?');
        if (qIdx >= 0) { plugin = body[(qIdx + 1)..]; body = body[..qIdx]; }

        // The last '@' is used so that an '@' inside a plain-text password stays in the userinfo.
        var at = body.LastIndexOf('@');
        if (at >= 0)
        {
            // userinfo may be base64(method:password) or plain "method:password" (still base64 usually)
            var userInfo = body[..at];
            var hostPart = body[(at + 1)..];
            // If the userinfo is not valid base64, it is treated as percent-encoded plain
            // "method:password".
            var decoded = Base64Util.TryDecodeString(userInfo) ?? Uri.UnescapeDataString(userInfo);
            (method, password) = SplitMethodPassword(decoded);
            (host, port) = SplitHostPort(hostPart);
        }
        else
        {
            // legacy: whole thing base64
            var decoded = Base64Util.TryDecodeString(body) ?? throw new FormatException("ss: cannot decode legacy payload");
            // The legacy payload decodes to "method:password@host:port". Without an '@', at2 is -1
            // and the slice throws, which Parse turns into null.
            var at2 = decoded.LastIndexOf('@');
            var ui = decoded[..at2];
            var hp = decoded[(at2 + 1)..];
            (method, password) = SplitMethodPassword(ui);
            (host, port) = SplitHostPort(hp);
        }

        var p = new ServerProfile
        {
            Protocol = ProxyProtocol.Shadowsocks,
            Address = host,
            Port = port,
            Method = method,
            Id_Or_Password = password,
            Name = name,
            RawLink = link,
        };
        // Transport settings are applied only when a query was present. Otherwise
        // ApplyStreamSettings is not run for Shadowsocks.
        if (plugin.Length > 0)
        {
            var q = System.Web.HttpUtility.ParseQueryString(plugin);
            ApplyStreamSettings(p, q);
        }
        return p;
    }

    private static ServerProfile ParseHysteria2(string link)
    {
        var (uri, name) = SplitUri(link);
        var q = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var p = new ServerProfile
        {
            Protocol = ProxyProtocol.Hysteria2,
            Address = uri.Host,
            Port = uri.Port > 0 ? uri.Port : 443,
            Id_Or_Password = Uri.UnescapeDataString(uri.UserInfo),
            Name = name,
            Security = "tls",
            Sni = q["sni"] ?? "",
            AllowInsecure = q["insecure"] is "1" or "true",
            Alpn = q["alpn"] ?? "",
            ObfsType = q["obfs"] ?? "",
            ObfsPassword = q["obfs-password"] ?? q["obfs_password"] ?? "",
            RawLink = link,
        };
        // The long keys upmbps and downmbps win over the short aliases up and down. A non-integer
        // value leaves UpMbps or DownMbps unchanged.
        if (int.TryParse(q["upmbps"] ?? q["up"], out var up)) p.UpMbps = up;
        if (int.TryParse(q["downmbps"] ?? q["down"], out var down)) p.DownMbps = down;
        return p;
    }

    /// <summary>
    /// Network and Security fall back to their current values when the key is missing or empty.
    /// Every other field is overwritten, with "" when its key is absent. sni falls back to the peer
    /// key, and allowInsecure is true only for exactly "1" or "true". For gRPC with no serviceName,
    /// the path is reused: type=grpc&amp;path=svc gives ServiceName "svc".
    /// </summary>
    private static void ApplyStreamSettings(ServerProfile p, System.Collections.Specialized.NameValueCollection q)
    {
        p.Network = Empty(q["type"], p.Network);
        p.Security = Empty(q["security"], p.Security);
        p.Sni = Empty(q["sni"], q["peer"] ?? "");
        p.Host = q["host"] ?? "";
        p.Path = q["path"] ?? "";
        p.HeaderType = q["headerType"] ?? "";
        p.ServiceName = q["serviceName"] ?? "";
        p.Fingerprint = q["fp"] ?? "";
        p.Alpn = q["alpn"] ?? "";
        p.AllowInsecure = q["allowInsecure"] is "1" or "true";
        p.PublicKey = q["pbk"] ?? "";
        p.ShortId = q["sid"] ?? "";
        p.SpiderX = q["spx"] ?? "";
        if (p.Network == "grpc" && string.IsNullOrEmpty(p.ServiceName) && !string.IsNullOrEmpty(p.Path))
            p.ServiceName = p.Path;
    }

    /// <summary>
    /// Cuts at the first '#', percent-decodes the fragment as the name, and parses the rest. new
    /// Uri throws on malformed text, and Parse catches that.
    /// </summary>
    private static (Uri uri, string name) SplitUri(string link)
    {
        var name = "";
        var hash = link.IndexOf('#');
        if (hash >= 0)
        {
            name = Uri.UnescapeDataString(link[(hash + 1)..]);
            link = link[..hash];
        }
        return (new Uri(link), name);
    }

    /// <summary>
    /// Splits at the first colon, so the password may contain ':'. With no colon, the whole string
    /// becomes the password and the method is empty.
    /// </summary>
    private static (string method, string password) SplitMethodPassword(string s)
    {
        var idx = s.IndexOf(':');
        return idx < 0 ? ("", s) : (s[..idx], s[(idx + 1)..]);
    }

    private static (string host, int port) SplitHostPort(string s)
    {
        // strip plugin/query noise
        var slash = s.IndexOfAny(new[] { '/', '?', '#' });
        if (slash >= 0) s = s[..slash];
        // The last colon is used so bracketed IPv6 works: "[::1]:443" gives host "[::1]" and port
        // 443. Without a colon the port is 0, and a non-numeric port also gives 0.
        var idx = s.LastIndexOf(':');
        if (idx < 0) return (s, 0);
        var host = s[..idx];
        int.TryParse(s[(idx + 1)..], out var port);
        return (host, port);
    }

    /// <summary>
    /// Returns fallback for both null and "", so an empty query value never replaces a default.
    /// </summary>
    private static string Empty(string? value, string fallback) =>
        string.IsNullOrEmpty(value) ? fallback : value;
}
