using System.Text.Json;
using RalmeBex.Core.Models;

namespace RalmeBex.Core.Ipc;

/// <summary>The service pipe "RalmeBexService": one JSON object a line, in both directions.</summary>
public static class VpnIpc
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    public static string Serialize<T>(T obj) => JsonSerializer.Serialize(obj, JsonOpts);

    public static T? Deserialize<T>(string line) => JsonSerializer.Deserialize<T>(line, JsonOpts);
}

/// <summary>UI → service: "connect" (with server, split tunnel, kill switch), "disconnect" or "status".</summary>
public sealed class IpcRequest
{
    public string Cmd { get; set; } = "";
    public ServerProfile? Server { get; set; }
    public SplitTunnelConfig? Split { get; set; }
    public bool KillSwitch { get; set; }
}

/// <summary>Service → UI: a state change ("state") or a controller log line ("log").</summary>
public sealed class IpcEvent
{
    public string Type { get; set; } = "";
    public string? State { get; set; }
    public string? EgressIp { get; set; }
    public string? Server { get; set; }
    public string? Line { get; set; }

    public static IpcEvent StateEvent(string state, string? egressIp, string? serverLabel) =>
        new() { Type = "state", State = state, EgressIp = egressIp, Server = serverLabel };

    public static IpcEvent LogEvent(string line) => new() { Type = "log", Line = line };
}
