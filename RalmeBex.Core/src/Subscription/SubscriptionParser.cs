/*
 * Turns a subscription body into servers and metadata on a SubscriptionResult. ParseBody tries a
 * JSON array or object of configs first, then a base64 block, then plain lines. The JSON path ends
 * the parse only when it found at least one server; otherwise the body falls through to line
 * parsing. Each line is either a "#key: value" metadata line or a share link passed to
 * ShareLinkParser. XrayJsonServer takes the first supported outbound from each config and copies
 * its endpoint, credentials and transport settings into a ServerProfile.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using RalmeBex.Core.Models;
using RalmeBex.Core.Util;

namespace RalmeBex.Core.Subscription;

/// <summary>
/// Parses subscription bodies in the common formats:
/// - base64-encoded newline-separated share links (vless/vmess/trojan/ss/hy2)
/// - plain newline-separated share links
/// - HAPP/Xray JSON array (a list of full Xray configs)
/// </summary>
public static class SubscriptionParser
{
    public static void ParseBody(string body, SubscriptionResult result)
    {
        body = body.Trim();
        // An empty or whitespace-only body leaves the result untouched.
        if (body.Length == 0) return;

        // Xray JSON array (HAPP and some panels serve this)
        if (body.StartsWith("[") || body.StartsWith("{"))
        {
            if (TryParseXrayJson(body, result)) return;
        }

        // base64 block of share links
        if (Base64Util.LooksLikeBase64(body))
        {
            var decoded = Base64Util.TryDecodeString(body);
            // The decoded text is used only if it contains "://", so plain text that merely looks
            // like base64 is parsed as-is.
            if (decoded is not null && decoded.Contains("://")) body = decoded;
        }

        ParseLines(body, result);
    }

    private static void ParseLines(string body, SubscriptionResult result)
    {
        // Splitting on '\n' and then trimming each line also removes the '\r' of CRLF bodies.
        var lines = body.Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // For example, "# profile-title: x" is read as metadata. Any other line is a candidate
            // link, and links the parser rejects are dropped silently.
            if (line.StartsWith("#"))
            {
                ApplyInlineMeta(line.TrimStart('#').Trim(), result.Info);
                continue;
            }
            var server = ShareLinkParser.Parse(line);
            if (server is not null) result.Servers.Add(server);
        }
    }

    private static void ApplyInlineMeta(string line, SubscriptionInfo info)
    {
        var colon = line.IndexOf(':');
        if (colon < 0) return;
        // The key is lower-cased and split at the first colon, so a value containing colons stays
        // whole. Unknown keys are ignored.
        var key = line[..colon].Trim().ToLowerInvariant();
        var val = line[(colon + 1)..].Trim();
        switch (key)
        {
            case "subscription-userinfo": ApplyUserInfo(val, info); break;
            case "profile-title": info.Title = Base64Util.DecodeMaybeBase64(val); break;
            case "announce": info.Announce = Base64Util.DecodeMaybeBase64(val); break;
            case "support-url": info.SupportUrl = val; break;
            case "profile-web-page-url": info.WebPageUrl = val; break;
            case "profile-update-interval":
                if (int.TryParse(val, out var h)) info.UpdateIntervalHours = h;
                break;
        }
    }

    /// <summary>
    /// upload=N;download=N;total=N;expire=UNIX
    /// </summary>
    public static void ApplyUserInfo(string value, SubscriptionInfo info)
    {
        // For example, "upload=10; download=20;total=100;expire=0" sets Upload 10, Download 20,
        // Total 100 and ExpireUnix 0. Parts without '=' or with a non-integer value are skipped,
        // unknown keys are ignored, and a repeated key overwrites the earlier value.
        foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            if (kv.Length != 2) continue;
            var key = kv[0].Trim().ToLowerInvariant();
            if (!long.TryParse(kv[1].Trim(), out var v)) continue;
            switch (key)
            {
                case "upload": info.Upload = v; break;
                case "download": info.Download = v; break;
                case "total": info.Total = v; break;
                case "expire": info.ExpireUnix = v; break;
            }
        }
    }

    private static bool TryParseXrayJson(string body, SubscriptionResult result)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A single object root is treated as a one-config list.
            IEnumerable<JsonElement> items = root.ValueKind == JsonValueKind.Array
                ? root.EnumerateArray()
                : new[] { root };

            var count = 0;
            foreach (var item in items)
            {
                var server = XrayJsonServer.FromConfig(item);
                if (server is not null) { result.Servers.Add(server); count++; }
            }
            // Returns true only when at least one server was added. A JSON error returns false so
            // ParseBody falls back to line parsing.
            return count > 0;
        }
        catch { return false; }
    }
}

/// <summary>Extract a primary outbound from an embedded Xray config.</summary>
internal static class XrayJsonServer
{
    /// <summary>
    /// Returns null when there is no outbounds array or no entry has a supported protocol. Only the
    /// first supported outbound is used, and the whole config text is kept in RawXrayJson.
    /// </summary>
    public static ServerProfile? FromConfig(JsonElement cfg)
    {
        if (!cfg.TryGetProperty("outbounds", out var outbounds) ||
            outbounds.ValueKind != JsonValueKind.Array) return null;

        JsonElement? outbound = null;
        foreach (var ob in outbounds.EnumerateArray())
        {
            var proto = Str(ob, "protocol");
            if (proto is "vless" or "vmess" or "trojan" or "shadowsocks" or "hysteria" or "hysteria2")
            { outbound = ob; break; }
        }
        if (outbound is null) return null;

        var remarks = cfg.TryGetProperty("remarks", out var rem) ? rem.GetString() ?? "" : "";
        var protocol = Str(outbound.Value, "protocol");
        // Both hysteria and hysteria2 outbounds become Hysteria2 profiles through a separate
        // reader.
        if (protocol is "hysteria" or "hysteria2") return ParseHysteria2(outbound.Value, remarks);

        var p = new ServerProfile
        {
            Protocol = Enum.Parse<ProxyProtocol>(Capitalize(protocol), true),
            Name = remarks,
            RawXrayJson = cfg.GetRawText(),
        };

        // Endpoint and credentials are filled first, then transport, and each reads separate
        // fields of the outbound.
        FillFromVnext(outbound.Value, p);
        FillStream(outbound.Value, p);
        return p;
    }

    /// <summary>
    /// Reads the address and port from settings, auth and obfs from hysteriaSettings, and TLS
    /// fields from tlsSettings. An alpn array like ["h3","h2"] becomes "h3,h2".
    /// </summary>
    private static ServerProfile? ParseHysteria2(JsonElement ob, string name)
    {
        var p = new ServerProfile
        {
            Protocol = ProxyProtocol.Hysteria2,
            Name = name,
            Security = "tls",
        };

        if (ob.TryGetProperty("settings", out var s))
        {
            p.Address = Str(s, "address");
            if (s.TryGetProperty("port", out var port) && port.TryGetInt32(out var pv)) p.Port = pv;
        }
        if (ob.TryGetProperty("streamSettings", out var ss))
        {
            if (ss.TryGetProperty("hysteriaSettings", out var h))
            {
                p.Id_Or_Password = Str(h, "auth");
                p.ObfsType = Str(h, "obfs");
                p.ObfsPassword = Str(h, "obfsPassword");
            }
            if (ss.TryGetProperty("tlsSettings", out var tls))
            {
                p.Sni = Str(tls, "serverName");
                if (tls.TryGetProperty("allowInsecure", out var ai) && ai.ValueKind == JsonValueKind.True)
                    p.AllowInsecure = true;
                if (tls.TryGetProperty("alpn", out var alpn) && alpn.ValueKind == JsonValueKind.Array)
                    p.Alpn = string.Join(",", alpn.EnumerateArray().Select(a => a.GetString()!));
            }
        }

        // A port that is missing or not an Int32 falls back to 443.
        if (p.Port == 0) p.Port = 443;
        return p;
    }

    /// <summary>
    /// Uses the first entry of vnext (user-based protocols) or of servers. When users exist, their
    /// id, flow, encryption (default "none") and alterId are read. Otherwise the password and
    /// method are read from the server entry itself.
    /// </summary>
    private static void FillFromVnext(JsonElement ob, ServerProfile p)
    {
        if (!ob.TryGetProperty("settings", out var s)) return;

        JsonElement srv;
        if (s.TryGetProperty("vnext", out var vnext) && vnext.GetArrayLength() > 0)
            srv = vnext[0];
        else if (s.TryGetProperty("servers", out var servers) && servers.GetArrayLength() > 0)
            srv = servers[0];
        else return;

        p.Address = Str(srv, "address");
        if (srv.TryGetProperty("port", out var port) && port.TryGetInt32(out var pv)) p.Port = pv;

        if (srv.TryGetProperty("users", out var users) && users.GetArrayLength() > 0)
        {
            var u = users[0];
            p.Id_Or_Password = Str(u, "id");
            p.Flow = Str(u, "flow");
            p.Encryption = Str(u, "encryption") is { Length: > 0 } e ? e : "none";
            if (u.TryGetProperty("alterId", out var aid) && aid.TryGetInt32(out var a)) p.AlterId = a;
        }
        else
        {
            // shadowsocks / trojan style
            p.Id_Or_Password = Str(srv, "password");
            p.Method = Str(srv, "method");
        }
    }

    /// <summary>
    /// Network defaults to "tcp" and security to "none". realitySettings is read after tlsSettings,
    /// so when both exist the reality SNI and fingerprint replace the TLS ones. The ws Host is read
    /// from the "Host" header key exactly as written.
    /// </summary>
    private static void FillStream(JsonElement ob, ServerProfile p)
    {
        if (!ob.TryGetProperty("streamSettings", out var s)) return;

        p.Network = Str(s, "network") is { Length: > 0 } n ? n : "tcp";
        p.Security = Str(s, "security") is { Length: > 0 } sec ? sec : "none";

        if (s.TryGetProperty("tlsSettings", out var tls))
        {
            p.Sni = Str(tls, "serverName");
            p.Fingerprint = Str(tls, "fingerprint");
            if (tls.TryGetProperty("allowInsecure", out var ai) && ai.ValueKind == JsonValueKind.True)
                p.AllowInsecure = true;
        }
        if (s.TryGetProperty("realitySettings", out var ry))
        {
            p.Sni = Str(ry, "serverName");
            p.Fingerprint = Str(ry, "fingerprint");
            p.PublicKey = Str(ry, "publicKey");
            p.ShortId = Str(ry, "shortId");
            p.SpiderX = Str(ry, "spiderX");
        }
        if (s.TryGetProperty("wsSettings", out var ws))
        {
            p.Path = Str(ws, "path");
            if (ws.TryGetProperty("headers", out var h)) p.Host = Str(h, "Host");
        }
        if (s.TryGetProperty("grpcSettings", out var gr))
        {
            p.ServiceName = Str(gr, "serviceName");
        }
    }

    /// <summary>
    /// Missing properties and non-string values both read as "".
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Upper-cases only the first character and leaves an empty string as it is.
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
