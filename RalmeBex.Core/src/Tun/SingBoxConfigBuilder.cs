using System.Text.Json.Nodes;
using System.Text.Json;
using RalmeBex.Core.Models;

namespace RalmeBex.Core.Tun;

/// <summary>
/// Собирает JSON-конфиг sing-box: TUN-инбаунд, DNS, исходящие proxy/direct и правила
/// маршрутизации (сплит-туннелирование по процессу, block-mode).
/// </summary>
public sealed class SingBoxConfigBuilder
{
    public int XraySocksPort { get; init; } = 10808;
    public string InterfaceName { get; init; } = "RebirthTun";
    public int Mtu { get; init; } = 1500;
    public string TunAddress { get; init; } = "172.19.0.1/30";
    public string TunAddressV6 { get; init; } = "fdfe:dcba:9876::1/126";
    /// <summary>Стек в TUN по умолчанию; итоговый выбирает <see cref="EffectiveStack"/>.</summary>
    public string Stack { get; init; } = "gvisor";
    public string[] DnsServers { get; init; } = new[] { "1.1.1.1", "8.8.8.8" };
    public string LogLevel { get; init; } = "warn";

    /// <summary>Сплит-туннель: пусто/None = вся машина через VPN. Имена процессов для
    /// отправки/исключения из VPN. Реализуется через <c>process_name</c> в route.rules.</summary>
    public SplitTunnelConfig? SplitTunnel { get; init; }

    /// <summary>Свой Hysteria2-сервер. Без него исходящий proxy — SOCKS на локальный Xray.</summary>
    public ServerProfile? Hysteria2Server { get; init; }

    /// <summary>Поведение блок-режима: весь настоящий трафик отбрасывается,
    /// работают только явные исключения из сплит-туннеля.</summary>
    public bool BlockMode { get; init; }

    public string Build()
    {
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = LogLevel, ["timestamp"] = true },
            ["dns"] = BuildDns(),
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "tun",
                    ["tag"] = "tun-in",
                    ["interface_name"] = InterfaceName,
                    ["address"] = new JsonArray(TunAddress, TunAddressV6),
                    ["mtu"] = Mtu,
                    ["auto_route"] = true,
                    ["strict_route"] = SplitTunnel?.Mode != SplitTunnelMode.OnlyTheseViaVpn,
                    ["stack"] = EffectiveStack()
                }
            },
            ["outbounds"] = new JsonArray
            {
                BuildProxyOutbound(),
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }
            },
            ["route"] = new JsonObject
            {
                ["auto_detect_interface"] = true,
                ["final"] = DefaultOutbound(),
                ["default_domain_resolver"] = new JsonObject { ["server"] = "dns-0" },
                ["rules"] = BuildRouteRules()
            }
        };

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Исходящий по умолчанию (final в route): «только эти через VPN» — direct,
    /// в остальных режимах — proxy.</summary>
    private string DefaultOutbound() => SplitTunnel?.Mode == SplitTunnelMode.OnlyTheseViaVpn ? "direct" : "proxy";

    /// <summary>
    /// Стек TUN-инбаунда: со своим Hysteria2-сервером при выключенном сплит-туннеле —
    /// <see cref="Stack"/>, во всех остальных случаях — system.
    /// </summary>
    private string EffectiveStack() =>
        Hysteria2Server == null || (SplitTunnel?.IsActive ?? false) ? "system" : Stack;

    /// <summary>
    /// Исходящий к своему прокси: в блок-режиме — block; для Hysteria2 — нативный
    /// <c>hysteria2</c>; иначе — SOCKS5 на локальный Xray.
    /// </summary>
    private JsonObject BuildProxyOutbound()
    {
        // The block outbound keeps the tag "proxy". That way route.final, DNS detours and
        // split-tunnel rules that name "proxy" still resolve, but their traffic is dropped.
        if (BlockMode)
            return new JsonObject { ["type"] = "block", ["tag"] = "proxy" };

        // A server is used only when its protocol is Hysteria2. A profile with any other protocol
        // falls through to the local SOCKS outbound.
        if (Hysteria2Server is { Protocol: ProxyProtocol.Hysteria2 } h)
        {
            var ob = new JsonObject
            {
                ["type"] = "hysteria2",
                ["tag"] = "proxy",
                ["server"] = h.Address,
                ["server_port"] = h.Port,
                ["password"] = h.Id_Or_Password,
                ["tls"] = BuildHy2Tls(h)
            };
            // Zero or negative speeds leave the field out, so sing-box applies its own default.
            if (h.UpMbps > 0) ob["up_mbps"] = h.UpMbps;
            if (h.DownMbps > 0) ob["down_mbps"] = h.DownMbps;
            if (!string.IsNullOrEmpty(h.ObfsType))
                ob["obfs"] = new JsonObject { ["type"] = h.ObfsType, ["password"] = h.ObfsPassword };
            return ob;
        }

        return new JsonObject
        {
            ["type"] = "socks",
            ["tag"] = "proxy",
            ["server"] = "127.0.0.1",
            ["server_port"] = XraySocksPort,
            ["version"] = "5"
        };
    }

    /// <summary>TLS sing-box для Hysteria2: server_name из SNI (или адреса сервера),
    /// ALPN-список (через запятую → JSON-массив).</summary>
    private static JsonObject BuildHy2Tls(ServerProfile h)
    {
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = string.IsNullOrEmpty(h.Sni) ? h.Address : h.Sni,
            ["insecure"] = h.AllowInsecure
        };
        if (!string.IsNullOrEmpty(h.Alpn))
        {
            var arr = new JsonArray();
            // Empty and space-only entries are dropped. For example, "h3, h2,," gives ["h3","h2"].
            foreach (var p in h.Alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                arr.Add(JsonValue.Create(p));
            tls["alpn"] = arr;
        }
        return tls;
    }

    private JsonArray BuildRouteRules()
    {
        if (BlockMode)
            return BuildBlockRouteRules();

        // sing-box checks rules from top to bottom. Sniff comes first so that the later rules,
        // such as protocol "dns", can match on the detected protocol. Xray's own traffic goes
        // direct so it doesn't loop back into the tunnel.
        var rules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            // Трафик самого xray — всегда direct.
            new JsonObject
            {
                ["process_name"] = new JsonArray("xray.exe"),
                ["action"] = "route",
                ["outbound"] = "direct"
            },
            // Локальный трафик — direct.
            new JsonObject { ["ip_is_private"] = true, ["action"] = "route", ["outbound"] = "direct" },
        };

        // Сплит-туннелинг по процессу: «только эти через VPN» — выбранные приложения в proxy,
        // исключения — в direct.
        var split = SplitTunnel;
        // This rule is added after the private-address rule, so local traffic stays direct even
        // for the chosen apps.
        if (split?.IsActive == true)
        {
            // In the exclude mode, route.final stays "proxy" and this rule sends only the listed
            // apps direct. In "only these" mode, final is "direct" and this rule sends only the
            // listed apps to the proxy.
            var outbound = split.Mode == SplitTunnelMode.OnlyTheseViaVpn ? "proxy" : "direct";
            rules.Add(new JsonObject
            {
                ["process_name"] = ProcessNames(split.Apps),
                ["action"] = "route",
                ["outbound"] = outbound
            });
        }

        return rules;
    }

    /// <summary>
    /// Правила блок-режима, сверху вниз:
    /// 1) sniff;
    /// 2) «только эти через VPN»: выбранные приложения — reject, DNS — hijack-dns,
    ///    локальные адреса — direct;
    /// 3) иначе: DNS — reject, локальные адреса — direct, исключённые приложения — direct.
    /// </summary>
    private JsonArray BuildBlockRouteRules()
    {
        var rules = new JsonArray { new JsonObject { ["action"] = "sniff" } };
        var split = SplitTunnel;

        if (split?.Mode == SplitTunnelMode.OnlyTheseViaVpn)
        {
            // With no apps listed, no reject rule is added. All traffic then reaches route.final,
            // which is "direct" in this mode.
            if (split.Apps.Count > 0)
                rules.Add(new JsonObject { ["process_name"] = ProcessNames(split.Apps), ["action"] = "reject" });
            rules.Add(new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" });
            rules.Add(new JsonObject { ["ip_is_private"] = true, ["action"] = "route", ["outbound"] = "direct" });
        }
        else
        {
            // DNS is rejected before any other rule can match it, so nothing resolves through the
            // tunnel except traffic from excluded apps that resolves on its own.
            rules.Add(new JsonObject { ["protocol"] = "dns", ["action"] = "reject" });
            rules.Add(new JsonObject { ["ip_is_private"] = true, ["action"] = "route", ["outbound"] = "direct" });
            // Apps are routed direct only in exclude mode. Everything else falls through to final
            // "proxy", which is a block outbound here.
            if (split?.Mode == SplitTunnelMode.ExcludeFromVpn && split.Apps is { Count: > 0 })
                rules.Add(new JsonObject
                {
                    ["process_name"] = ProcessNames(split.Apps),
                    ["action"] = "route",
                    ["outbound"] = "direct"
                });
        }

        return rules;
    }

    /// <summary>Имена процессов для process_name: исходное имя и его вариант в нижнем
    /// регистре, без пустых и без дублей.</summary>
    private static JsonArray ProcessNames(IEnumerable<string> names)
    {
        // Comparison is ordinal, so case variants count as distinct. For example, "Chrome.exe"
        // gives ["Chrome.exe","chrome.exe"], while "chrome.exe" gives just one entry.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var arr = new JsonArray();
        foreach (var raw in names)
            foreach (var variant in new[] { raw, raw.ToLowerInvariant() })
                if (!string.IsNullOrWhiteSpace(variant) && seen.Add(variant))
                    arr.Add(variant);
        return arr;
    }

    private JsonObject BuildDns()
    {
        var dns = new JsonObject
        {
            ["servers"] = BuildDnsServers(),
            ["strategy"] = "prefer_ipv4"
        };

        // «Только эти через VPN»: DNS выбранных приложений идёт через dns-proxy.
        if (!BlockMode && SplitTunnel?.Mode == SplitTunnelMode.OnlyTheseViaVpn && SplitTunnel.Apps is { Count: > 0 } apps)
            dns["rules"] = new JsonArray
            {
                new JsonObject { ["process_name"] = ProcessNames(apps), ["server"] = "dns-proxy" }
            };

        return dns;
    }

    /// <summary>
    /// UDP-DNS-серверы dns-0, dns-1, …. В обычном режиме они идут через proxy; при
    /// «только эти через VPN» и в блок-режиме — напрямую. При «только эти через VPN»
    /// (не в блок-режиме) добавляется dns-proxy через proxy. Пустой список — один 1.1.1.1,
    /// чтобы dns-0 из route.default_domain_resolver существовал.
    /// </summary>
    private JsonArray BuildDnsServers()
    {
        // In block mode, DNS servers never detour through "proxy", because that outbound is a
        // block outbound there.
        bool directOnly = SplitTunnel?.Mode == SplitTunnelMode.OnlyTheseViaVpn;
        if (BlockMode)
            directOnly = true;
        var dnsServers = DnsServers.Length > 0 ? DnsServers : new[] { "1.1.1.1" };
        var servers = new JsonArray();
        var i = 0;
        foreach (var d in dnsServers)
        {
            var obj = new JsonObject
            {
                ["tag"] = $"dns-{i++}",
                ["type"] = "udp",
                ["server"] = d
            };
            if (!directOnly) obj["detour"] = "proxy";
            servers.Add(obj);
        }
        if (directOnly && !BlockMode)
        {
            servers.Add(new JsonObject
            {
                ["tag"] = "dns-proxy",
                ["type"] = "udp",
                ["server"] = dnsServers[0],
                ["detour"] = "proxy"
            });
        }
        return servers;
    }
}
