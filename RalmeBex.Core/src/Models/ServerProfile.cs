using System.Security.Cryptography;
using System.Text;

namespace RalmeBex.Core.Models;

public enum ProxyProtocol
{
    Vless,
    Vmess,
    Trojan,
    Shadowsocks,
    Hysteria2,
}

/// <summary>One server of a subscription, as the share-link and Xray-JSON parsers read it.</summary>
public sealed class ServerProfile
{
    public ProxyProtocol Protocol { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public string Id_Or_Password { get; set; } = "";
    public string Method { get; set; } = "";
    public string Encryption { get; set; } = "";
    public string Flow { get; set; } = "";
    public int AlterId { get; set; }
    public string Network { get; set; } = "tcp";
    public string Security { get; set; } = "none";
    public string Sni { get; set; } = "";
    public string Host { get; set; } = "";
    public string Path { get; set; } = "";
    public string HeaderType { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string Alpn { get; set; } = "";
    public bool AllowInsecure { get; set; }
    public string PublicKey { get; set; } = "";
    public string ShortId { get; set; } = "";
    public string SpiderX { get; set; } = "";
    public string ObfsType { get; set; } = "";
    public string ObfsPassword { get; set; } = "";
    public int UpMbps { get; set; }
    public int DownMbps { get; set; }
    public string RawLink { get; set; } = "";
    public string RawXrayJson { get; set; } = "";

    /// <summary>
    /// Derived from the connection fields (not the name), so the same server keeps its id across
    /// subscription refreshes and restarts.
    /// </summary>
    public string Id => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Protocol}|{Address}|{Port}|{Id_Or_Password}|{Network}|{Security}|{Sni}|{Host}|{Path}|{ServiceName}")))[..16];

    public string DisplayLabel => string.IsNullOrWhiteSpace(Name) ? $"{Address}:{Port}" : Name;
}
