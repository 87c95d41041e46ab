using System.Diagnostics;
using System.Text.Json;

namespace RalmeBex.Core.Xray;

/// <summary>Bytes the proxy outbound has sent (uplink) and received (downlink) since xray started.</summary>
public readonly record struct TrafficSnapshot(long UplinkBytes, long DownlinkBytes);

/// <summary>Reads the traffic counters through xray's API port (<c>xray api statsquery</c>).</summary>
public sealed class XrayStatsClient
{
    private readonly string _xrayPath;
    private readonly int _apiPort;

    public XrayStatsClient(string xrayPath, int apiPort)
    {
        _xrayPath = xrayPath;
        _apiPort = apiPort;
    }

    public async Task<TrafficSnapshot> QueryAsync(CancellationToken ct = default)
    {
        // Runs xray as a CLI client against the api inbound on loopback.
        var psi = new ProcessStartInfo(_xrayPath, $"api statsquery --server=127.0.0.1:{_apiPort}")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        using var p = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("xray api statsquery did not start");
        // Stdout is read to the end before waiting, so a full output pipe cannot stall the child.
        var output = await p.StandardOutput.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);

        long up = 0, down = 0;
        // Empty or non-JSON output makes Parse throw.
        using var doc = JsonDocument.Parse(output);
        if (doc.RootElement.TryGetProperty("stat", out var stats) && stats.ValueKind == JsonValueKind.Array)
        {
            foreach (var stat in stats.EnumerateArray())
            {
                var name = stat.TryGetProperty("name", out var n) ? n.GetString() : null;
                // A stat without a value counts as 0. The value may arrive as a string or a
                // number, and both are accepted.
                long value = 0;
                if (stat.TryGetProperty("value", out var v))
                    value = v.ValueKind == JsonValueKind.String ? long.Parse(v.GetString()!) : v.GetInt64();
                // Counter names follow outbound>>>tag>>>traffic>>>direction, using the "proxy" tag
                // the config builder gives the outbound.
                if (name == "outbound>>>proxy>>>traffic>>>uplink") up = value;
                else if (name == "outbound>>>proxy>>>traffic>>>downlink") down = value;
            }
        }
        return new TrafficSnapshot(up, down);
    }
}
