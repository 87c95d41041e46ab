namespace RalmeBex.Core.Models;

/// <summary>The app stores the index; the sing-box builder names modes 1 and 2 by what they do to the VPN.</summary>
public enum SplitTunnelMode
{
    All = 0,
    BypassListed = 1,
    OnlyListed = 2,
    ExcludeFromVpn = BypassListed,
    OnlyTheseViaVpn = OnlyListed,
}

public sealed class SplitTunnelConfig
{
    private SplitTunnelMode _lastActiveMode = SplitTunnelMode.BypassListed;

    public SplitTunnelMode Mode { get; set; } = SplitTunnelMode.All;

    /// <summary>The mode that turning split tunnelling back on restores; never All.</summary>
    public SplitTunnelMode LastActiveMode
    {
        get => _lastActiveMode;
        set { if (value != SplitTunnelMode.All) _lastActiveMode = value; }
    }

    /// <summary>Process names such as "chrome.exe".</summary>
    public List<string> Apps { get; set; } = new();

    public bool IsActive => Mode != SplitTunnelMode.All && Apps.Count > 0;

    /// <summary>A path or a name → the file name, with ".exe" added when missing.</summary>
    public static string NormalizeProcessName(string pathOrName)
    {
        var name = pathOrName.Trim().Trim('"');
        name = name[(name.LastIndexOfAny(['\\', '/']) + 1)..];
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
    }
}
