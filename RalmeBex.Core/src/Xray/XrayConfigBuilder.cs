using System.Text.Json;
using System.Text.Json.Nodes;
using RalmeBex.Core.Models;

namespace RalmeBex.Core.Xray;

/// <summary>
/// Собирает JSON-конфиг xray: SOCKS/HTTP-инбаунды для TUN и системы, API-инбаунд для
/// статистики, исходящий proxy по профилю сервера, direct и block.
/// </summary>
public sealed class XrayConfigBuilder
{
    /// <summary>
    /// The api inbound listens on ApiPort, and XrayStatsClient must be given that same port.
    /// </summary>
    public int SocksPort { get; init; } = 10808;
    public int HttpPort { get; init; } = 10809;
    public int ApiPort { get; init; } = 10085;

    /// <summary>Правила маршрутизации взяты из Xray JSON подписки (<see cref="ServerProfile.RawXrayJson"/>).</summary>
    public bool UsedSubscriptionRouting { get; private set; }

    public string Build(ServerProfile server)
    {
        // Xray checks rules in order, so the api rule stays first and no subscription rule can
        // divert API traffic.
        var rules = new JsonArray
        {
            new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray("api"), ["outboundTag"] = "api" }
        };
        // Reset on every Build because one builder is reused for many servers.
        UsedSubscriptionRouting = false;
        foreach (var rule in SubscriptionRules(server))
        {
            rules.Add(rule);
            UsedSubscriptionRouting = true;
        }

        // stats, api and the policy uplink/downlink flags together produce the outbound>>>proxy
        // counters that XrayStatsClient reads. proxy is the first outbound, so it takes traffic
        // that no rule matches.
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["stats"] = new JsonObject(),
            ["api"] = new JsonObject { ["tag"] = "api", ["services"] = new JsonArray("StatsService") },
            ["policy"] = new JsonObject
            {
                ["system"] = new JsonObject { ["statsOutboundUplink"] = true, ["statsOutboundDownlink"] = true }
            },
            ["inbounds"] = new JsonArray
            {
                Inbound("socks", "socks", SocksPort, new JsonObject { ["auth"] = "noauth", ["udp"] = true }),
                Inbound("http", "http", HttpPort, new JsonObject()),
                Inbound("api", "dokodemo-door", ApiPort, new JsonObject { ["address"] = "127.0.0.1" }),
            },
            ["outbounds"] = new JsonArray
            {
                ProxyOutbound(server),
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" },
                new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" },
            },
            ["routing"] = new JsonObject { ["rules"] = rules },
        };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Every inbound binds to loopback only.
    /// </summary>
    private static JsonObject Inbound(string tag, string protocol, int port, JsonObject settings) => new()
    {
        ["tag"] = tag,
        ["listen"] = "127.0.0.1",
        ["port"] = port,
        ["protocol"] = protocol,
        ["settings"] = settings,
    };

    private static JsonObject ProxyOutbound(ServerProfile s)
    {
        // Hysteria2 and any other unlisted protocol end in NotSupportedException.
        JsonObject settings = s.Protocol switch
        {
            ProxyProtocol.Vless => Vnext(s, new JsonObject
            {
                ["id"] = s.Id_Or_Password,
                ["encryption"] = string.IsNullOrEmpty(s.Encryption) ? "none" : s.Encryption,
            }),
            ProxyProtocol.Vmess => Vnext(s, new JsonObject
            {
                ["id"] = s.Id_Or_Password, ["alterId"] = s.AlterId, ["security"] = "auto",
            }),
            ProxyProtocol.Trojan => Servers(s, new JsonObject { ["password"] = s.Id_Or_Password }),
            ProxyProtocol.Shadowsocks => Servers(s, new JsonObject { ["method"] = s.Method, ["password"] = s.Id_Or_Password }),
            _ => throw new NotSupportedException($"xray не поддерживает {s.Protocol}"),
        };
        // The lowercased enum name must match xray's protocol name, e.g. Shadowsocks →
        // "shadowsocks".
        return new JsonObject
        {
            ["tag"] = "proxy",
            ["protocol"] = s.Protocol.ToString().ToLowerInvariant(),
            ["settings"] = settings,
            ["streamSettings"] = StreamSettings(s),
        };
    }

    private static JsonObject Vnext(ServerProfile s, JsonObject user)
    {
        // Only VLESS gets flow; VMess shares this shape but never carries it.
        if (s.Protocol == ProxyProtocol.Vless && !string.IsNullOrEmpty(s.Flow)) user["flow"] = s.Flow;
        return new JsonObject
        {
            ["vnext"] = new JsonArray(new JsonObject
            {
                ["address"] = s.Address, ["port"] = s.Port, ["users"] = new JsonArray(user),
            })
        };
    }

    /// <summary>
    /// Adds address and port to the passed object, which becomes the single servers entry.
    /// </summary>
    private static JsonObject Servers(ServerProfile s, JsonObject server)
    {
        server["address"] = s.Address;
        server["port"] = s.Port;
        return new JsonObject { ["servers"] = new JsonArray(server) };
    }

    private static JsonObject StreamSettings(ServerProfile s)
    {
        // An empty Network means tcp and an empty Security means none.
        var network = string.IsNullOrEmpty(s.Network) ? "tcp" : s.Network;
        var security = string.IsNullOrEmpty(s.Security) ? "none" : s.Security;
        var ss = new JsonObject { ["network"] = network, ["security"] = security };

        // Network values other than tcp+http header, ws and grpc get no transport settings, only
        // the network name.
        switch (network)
        {
            case "tcp" when s.HeaderType == "http":
                ss["tcpSettings"] = new JsonObject
                {
                    ["header"] = new JsonObject
                    {
                        ["type"] = "http",
                        ["request"] = new JsonObject
                        {
                            ["path"] = new JsonArray(string.IsNullOrEmpty(s.Path) ? "/" : s.Path),
                            ["headers"] = new JsonObject { ["Host"] = new JsonArray(string.IsNullOrEmpty(s.Host) ? s.Address : s.Host) },
                        },
                    },
                };
                break;
            case "ws":
                var ws = new JsonObject { ["path"] = string.IsNullOrEmpty(s.Path) ? "/" : s.Path };
                if (!string.IsNullOrEmpty(s.Host)) ws["headers"] = new JsonObject { ["Host"] = s.Host };
                ss["wsSettings"] = ws;
                break;
            case "grpc":
                ss["grpcSettings"] = new JsonObject { ["serviceName"] = s.ServiceName };
                break;
        }

        // Both tls and reality use Sni when set, otherwise the server address.
        var serverName = string.IsNullOrEmpty(s.Sni) ? s.Address : s.Sni;
        if (security == "tls")
        {
            var tls = new JsonObject { ["serverName"] = serverName, ["allowInsecure"] = s.AllowInsecure };
            if (!string.IsNullOrEmpty(s.Fingerprint)) tls["fingerprint"] = s.Fingerprint;
            if (!string.IsNullOrEmpty(s.Alpn))
            {
                var alpn = new JsonArray();
                // Blank and padded items are dropped, e.g. "h2, ,http/1.1" → ["h2","http/1.1"].
                foreach (var a in s.Alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    alpn.Add(a);
                tls["alpn"] = alpn;
            }
            ss["tlsSettings"] = tls;
        }
        else if (security == "reality")
        {
            // Reality defaults the fingerprint to chrome. Security values other than tls and
            // reality add no settings block.
            ss["realitySettings"] = new JsonObject
            {
                ["serverName"] = serverName,
                ["fingerprint"] = string.IsNullOrEmpty(s.Fingerprint) ? "chrome" : s.Fingerprint,
                ["publicKey"] = s.PublicKey,
                ["shortId"] = s.ShortId,
                ["spiderX"] = s.SpiderX,
            };
        }
        return ss;
    }

    /// <summary>Правила routing.rules из Xray JSON подписки, если они там есть.</summary>
    private static IEnumerable<JsonNode> SubscriptionRules(ServerProfile s)
    {
        // An empty value, invalid JSON or a missing rules array yields no rules, so the config
        // keeps only the api rule.
        if (string.IsNullOrWhiteSpace(s.RawXrayJson)) return [];
        try
        {
            // Each rule is cloned because a JsonNode can have only one parent and these are added
            // to another array. Null entries are skipped.
            return JsonNode.Parse(s.RawXrayJson)?["routing"]?["rules"] is JsonArray arr
                ? arr.Where(r => r is not null).Select(r => r!.DeepClone()).ToList()
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
