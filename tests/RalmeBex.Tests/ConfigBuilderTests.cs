using System.Text.Json.Nodes;
using RalmeBex.Core.Models;
using RalmeBex.Core.Tun;
using RalmeBex.Core.Xray;

namespace RalmeBex.Tests;

public sealed class ConfigBuilderTests
{
    private static JsonNode Json(string s) => JsonNode.Parse(s)!;
    private static string[] Strings(JsonNode? arr) => arr!.AsArray().Select(n => n!.GetValue<string>()).ToArray();

    /// <summary>
    /// The listed app is written in mixed case. Rules are expected to carry both it and its
    /// lower-case form.
    /// </summary>
    private static SplitTunnelConfig Split(SplitTunnelMode mode) => new() { Mode = mode, Apps = ["Telegram.exe"] };

    [Fact]
    public void SingBox_AllThroughVpn_EachSplitMode_AndBlockMode()
    {
        // With no split config all traffic ends in proxy. The first outbound is SOCKS to xray's
        // port, and strict_route is on.
        var all = Json(new SingBoxConfigBuilder { XraySocksPort = 20808 }.Build());
        Assert.Equal("proxy", (string?)all["route"]!["final"]);
        Assert.Equal(("socks", 20808), ((string?)all["outbounds"]![0]!["type"], (int)all["outbounds"]![0]!["server_port"]!));
        Assert.True((bool)all["inbounds"]![0]!["strict_route"]!);
        Assert.Equal("proxy", (string?)all["dns"]!["servers"]![0]!["detour"]);
        Assert.DoesNotContain(all["route"]!["rules"]!.AsArray(), r => r!["process_name"] is { } p && Strings(p).Contains("Telegram.exe"));
        // Even with no DNS servers configured, a server still exists and acts as the default
        // domain resolver.
        var noDns = Json(new SingBoxConfigBuilder { DnsServers = [] }.Build());
        Assert.Equal((string?)noDns["route"]!["default_domain_resolver"]!["server"], (string?)noDns["dns"]!["servers"]![0]!["tag"]);

        // BypassListed: the last rule sends listed apps direct, and everything else falls to
        // proxy.
        var exclude = Json(new SingBoxConfigBuilder { SplitTunnel = Split(SplitTunnelMode.BypassListed) }.Build());
        var excludeRule = exclude["route"]!["rules"]!.AsArray().Last()!;
        Assert.Equal(("proxy", "direct"), ((string?)exclude["route"]!["final"], (string?)excludeRule["outbound"]));
        Assert.Equal(["Telegram.exe", "telegram.exe"], Strings(excludeRule["process_name"]));

        // OnlyListed: the inverse. Strict route is off, and the first DNS rule resolves through
        // dns-proxy.
        var only = Json(new SingBoxConfigBuilder { SplitTunnel = Split(SplitTunnelMode.OnlyListed) }.Build());
        Assert.Equal(("direct", "proxy"), ((string?)only["route"]!["final"], (string?)only["route"]!["rules"]!.AsArray().Last()!["outbound"]));
        Assert.False((bool)only["inbounds"]![0]!["strict_route"]!);
        Assert.Equal("dns-proxy", (string?)only["dns"]!["rules"]![0]!["server"]);

        // Block mode: the first outbound blocks, rule 1 rejects, and DNS has no detour. Bypassed
        // apps still go direct.
        var block = Json(new SingBoxConfigBuilder { BlockMode = true, SplitTunnel = Split(SplitTunnelMode.BypassListed) }.Build());
        Assert.Equal("block", (string?)block["outbounds"]![0]!["type"]);
        Assert.Equal("reject", (string?)block["route"]!["rules"]![1]!["action"]);
        Assert.Null(block["dns"]!["servers"]![0]!["detour"]);
        Assert.Equal("direct", (string?)block["route"]!["rules"]!.AsArray().Last()!["outbound"]);
        // In block mode with OnlyListed, the reject rule names the listed apps in both cases.
        var blockOnly = Json(new SingBoxConfigBuilder { BlockMode = true, SplitTunnel = Split(SplitTunnelMode.OnlyListed) }.Build());
        Assert.Equal("reject", (string?)blockOnly["route"]!["rules"]![1]!["action"]);
        Assert.Equal(["Telegram.exe", "telegram.exe"], Strings(blockOnly["route"]!["rules"]![1]!["process_name"]));
    }

    [Fact]
    public void SingBox_Hysteria2_IsItsOwnOutbound()
    {
        // Hysteria2 gets its own sing-box outbound. The alpn "h3, ,h2" checks that blanks are
        // dropped and items trimmed, and server_name falls back to the address.
        var cfg = Json(new SingBoxConfigBuilder
        {
            Hysteria2Server = new ServerProfile
            {
                Protocol = ProxyProtocol.Hysteria2, Address = "hy.example.net", Port = 8443, Id_Or_Password = "pw",
                Alpn = "h3, ,h2", ObfsType = "salamander", ObfsPassword = "o",
            },
        }.Build());
        var ob = cfg["outbounds"]![0]!;
        Assert.Equal(("hysteria2", "hy.example.net", "hy.example.net", "salamander"),
            ((string?)ob["type"], (string?)ob["server"], (string?)ob["tls"]!["server_name"], (string?)ob["obfs"]!["type"]));
        Assert.Equal(["h3", "h2"], Strings(ob["tls"]!["alpn"]));
        Assert.Equal("gvisor", (string?)cfg["inbounds"]![0]!["stack"]);
    }

    [Fact]
    public void Xray_Inbounds_Stats_AndEachProtocolsUser()
    {
        // Distinct ports 1, 2 and 3 identify each inbound by position.
        var b = new XrayConfigBuilder { SocksPort = 1, HttpPort = 2, ApiPort = 3 };
        var cfg = Json(b.Build(new ServerProfile { Protocol = ProxyProtocol.Vless, Address = "a", Port = 443, Id_Or_Password = "u", Flow = "xtls-rprx-vision" }));
        Assert.Equal([("socks", 1), ("http", 2), ("dokodemo-door", 3)],
            cfg["inbounds"]!.AsArray().Select(i => ((string)i!["protocol"]!, (int)i["port"]!)));
        Assert.True((bool)cfg["inbounds"]![0]!["settings"]!["udp"]!);
        Assert.True((bool)cfg["policy"]!["system"]!["statsOutboundUplink"]!);
        Assert.Equal(["StatsService"], Strings(cfg["api"]!["services"]));
        Assert.Equal(["proxy", "direct", "block"], cfg["outbounds"]!.AsArray().Select(o => (string)o!["tag"]!));
        var vless = cfg["outbounds"]![0]!["settings"]!["vnext"]![0]!["users"]![0]!;
        // An empty Encryption becomes "none", and VLESS keeps its flow.
        Assert.Equal(("u", "none", "xtls-rprx-vision"), ((string?)vless["id"], (string?)vless["encryption"], (string?)vless["flow"]));

        var vmess = Json(b.Build(new ServerProfile { Protocol = ProxyProtocol.Vmess, Address = "a", Port = 1, Id_Or_Password = "u", AlterId = 4 }));
        Assert.Equal(4, (int)vmess["outbounds"]![0]!["settings"]!["vnext"]![0]!["users"]![0]!["alterId"]!);
        var trojan = Json(b.Build(new ServerProfile { Protocol = ProxyProtocol.Trojan, Address = "a", Port = 1, Id_Or_Password = "pw" }));
        Assert.Equal(("trojan", "pw"), ((string?)trojan["outbounds"]![0]!["protocol"], (string?)trojan["outbounds"]![0]!["settings"]!["servers"]![0]!["password"]));
        var ss = Json(b.Build(new ServerProfile { Protocol = ProxyProtocol.Shadowsocks, Address = "a", Port = 1, Method = "aes-256-gcm", Id_Or_Password = "pw" }));
        Assert.Equal("aes-256-gcm", (string?)ss["outbounds"]![0]!["settings"]!["servers"]![0]!["method"]);
        // Hysteria2 is not an xray protocol, so Build throws.
        Assert.Throws<NotSupportedException>(() => b.Build(new ServerProfile { Protocol = ProxyProtocol.Hysteria2 }));
    }

    [Fact]
    public void Xray_TlsRealityWsGrpc()
    {
        var b = new XrayConfigBuilder();
        var tls = Json(b.Build(new ServerProfile
        {
            Protocol = ProxyProtocol.Trojan, Address = "srv", Port = 443, Network = "ws", Security = "tls", Path = "/ws", Host = "cdn",
            Fingerprint = "chrome", Alpn = "h2,http/1.1", AllowInsecure = true,
        }))["outbounds"]![0]!["streamSettings"]!;
        // Sni is unset, so serverName falls back to the address.
        Assert.Equal(("srv", "chrome", true), ((string?)tls["tlsSettings"]!["serverName"], (string?)tls["tlsSettings"]!["fingerprint"], (bool)tls["tlsSettings"]!["allowInsecure"]!));
        Assert.Equal(["h2", "http/1.1"], Strings(tls["tlsSettings"]!["alpn"]));
        Assert.Equal(("/ws", "cdn"), ((string?)tls["wsSettings"]!["path"], (string?)tls["wsSettings"]!["headers"]!["Host"]));

        // Reality over gRPC must produce realitySettings and no tlsSettings.
        var reality = Json(b.Build(new ServerProfile
        {
            Protocol = ProxyProtocol.Vless, Address = "srv", Port = 443, Network = "grpc", Security = "reality", Sni = "www.example.com",
            PublicKey = "PUB", ShortId = "ab", SpiderX = "/x", ServiceName = "svc",
        }))["outbounds"]![0]!["streamSettings"]!;
        var r = reality["realitySettings"]!;
        Assert.Equal(("www.example.com", "PUB", "ab", "/x"), ((string?)r["serverName"], (string?)r["publicKey"], (string?)r["shortId"], (string?)r["spiderX"]));
        Assert.Equal("svc", (string?)reality["grpcSettings"]!["serviceName"]);
        Assert.Null(reality["tlsSettings"]);
    }

    [Fact]
    public void Xray_SubscriptionRouting_UsedOnlyWhenItHasRules()
    {
        // The same builder is reused to check that UsedSubscriptionRouting resets on each Build.
        var b = new XrayConfigBuilder();
        var server = new ServerProfile
        {
            Protocol = ProxyProtocol.Vless, Address = "a", Port = 1, Id_Or_Password = "u",
            RawXrayJson = """{"routing":{"rules":[{"type":"field","domain":["geosite:private"],"outboundTag":"direct"}]}}""",
        };
        var rules = Json(b.Build(server))["routing"]!["rules"]!.AsArray();
        Assert.True(b.UsedSubscriptionRouting);
        // The api rule stays first and subscription rules follow in their own order.
        Assert.Equal(["api", "direct"], rules.Select(r => (string)r!["outboundTag"]!));

        server.RawXrayJson = """{"routing":{"rules":[]}}""";
        // An empty rules array leaves only the api rule and the flag false.
        Assert.Single(Json(b.Build(server))["routing"]!["rules"]!.AsArray());
        Assert.False(b.UsedSubscriptionRouting);
    }
}
