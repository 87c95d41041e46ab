using RalmeBex.Core.Models;
using RalmeBex.Core.Xray;

namespace RalmeBex.Core;

/// <summary>What the UI drives: <see cref="VpnController"/> in the service, its pipe client in the app.</summary>
public interface IVpnController
{
    event Action<VpnState>? StateChanged;
    event Action<string>? Log;

    VpnState State { get; }
    ServerProfile? Current { get; }
    string? EgressIp { get; }
    int HttpPort { get; }
    bool BinariesPresent { get; }
    SplitTunnelConfig? SplitTunnel { get; set; }
    bool KillSwitch { get; set; }

    Task ConnectAsync(ServerProfile server, CancellationToken ct = default);
    Task DisconnectAsync();
    XrayStatsClient CreateStatsClient();
}
