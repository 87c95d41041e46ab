using System.Diagnostics;
using System.Net;
using RalmeBex.Core.Models;
using RalmeBex.Core.Process;
using RalmeBex.Core.Xray;

namespace RalmeBex.Tests;

/// <summary>The engines for real on loopback: xray (through its stand-in), the service's pipe, the installer.</summary>
[Collection("loopback")]
public sealed class EngineTests(LoopbackFixture f)
{
    private static readonly string BinDir = Path.Combine(AppContext.BaseDirectory, "bin");
    /// <summary>
    /// Matched against the command lines of running processes.
    /// </summary>
    private const string XrayConfig = "RalmeBex/run/xray.config.json";

    [Fact]
    public async Task Xray_BuiltConfig_CarriesHttpThroughServer_AndCountsTraffic()
    {
        // Fresh free ports keep this xray from colliding with any other listener.
        var builder = new XrayConfigBuilder
        {
            SocksPort = LoopbackFixture.FreePort(), HttpPort = LoopbackFixture.FreePort(), ApiPort = LoopbackFixture.FreePort(),
        };
        var dir = Directory.CreateTempSubdirectory("ralmebex-xray").FullName;
        var cfg = Path.Combine(dir, "xray.json");
        await File.WriteAllTextAsync(cfg, builder.Build(f.Vmess()));
        var xray = Path.Combine(BinDir, "xray.exe");
        using var job = new JobObject();
        using var proc = new ManagedProcess("xray", xray, $"run -c \"{cfg}\"", dir, job);
        proc.Start();
        // Requests are sent only once the HTTP inbound accepts connections.
        Assert.True(await RalmeBex.Core.Util.PortProbe.WaitForListeningAsync(builder.HttpPort, 8000));

        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{builder.HttpPort}") });
        Assert.Contains("ip=127.0.0.1", await http.GetStringAsync(f.TraceUrl));

        // Both counters are non-zero only if the request passed through the proxy outbound.
        var snap = await new XrayStatsClient(xray, builder.ApiPort).QueryAsync();
        Assert.True(snap.UplinkBytes > 0 && snap.DownlinkBytes > 0, $"{snap}");
    }

    [Fact]
    public async Task Service_ConnectSwitchDisconnect_ThroughPipe()
    {
        var c = f.Client;
        var states = new List<VpnState>();
        c.StateChanged += s => { lock (states) states.Add(s); };
        c.KillSwitch = false;
        c.SplitTunnel = new SplitTunnelConfig();

        await c.ConnectAsync(f.Vmess());
        Assert.Equal(VpnState.Connected, c.State);
        Assert.Equal("127.0.0.1", c.EgressIp);
        Assert.Equal("vmess", c.Current?.Name);
        // Only the last three states are checked, because earlier tests on the shared client add
        // to the list.
        lock (states) Assert.Equal([VpnState.Connecting, VpnState.Verifying, VpnState.Connected], states.TakeLast(3));
        Assert.Contains(f.Log, l => l.Contains("egress IP 127.0.0.1"));

        // A second connect switches servers while the TUN stays up, as the log line shows.
        await c.ConnectAsync(f.Vless());
        Assert.Equal(VpnState.Connected, c.State);
        Assert.Contains(f.Log, l => l.Contains("TUN остаётся"));

        await c.DisconnectAsync();
        Assert.Equal(VpnState.Disconnected, c.State);
        Assert.Null(c.Current);
        // Every xray that uses the run config must eventually exit.
        Assert.True(await LoopbackFixture.Eventually(() => LoopbackFixture.ProcessesWith(XrayConfig).Count == 0));
    }

    [Fact]
    public async Task Service_DeadServer_EndsInError_WithTheReason()
    {
        // A freshly taken free port has no listener, so the server cannot carry traffic.
        var dead = new ServerProfile
        {
            Protocol = ProxyProtocol.Vmess, Name = "dead", Address = "127.0.0.1", Port = LoopbackFixture.FreePort(),
            Id_Or_Password = LoopbackFixture.Uuid,
        };
        f.Client.KillSwitch = false;

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => f.Client.ConnectAsync(dead));
        Assert.Contains("сервер не пропускает трафик", ex.Message);
        Assert.Equal(VpnState.Error, f.Client.State);
    }

    [Theory]
    [InlineData(true, VpnState.Blocked)]
    [InlineData(false, VpnState.Error)]
    public async Task Service_XrayCrash_BlocksWithKillSwitch_ElseError(bool killSwitch, VpnState expected)
    {
        var c = f.Client;
        c.KillSwitch = killSwitch;
        await c.ConnectAsync(f.Vmess());

        // xray is killed from outside the service. With the kill switch the state becomes Blocked
        // and a block-config process runs; without it the state is Error.
        foreach (var pid in LoopbackFixture.ProcessesWith(XrayConfig)) Process.GetProcessById(pid).Kill();

        Assert.True(await LoopbackFixture.Eventually(() => c.State == expected), $"state {c.State}");
        Assert.Equal(killSwitch, LoopbackFixture.ProcessesWith("singbox.block.json").Count > 0);
        await c.DisconnectAsync();
        // Disconnect must also stop the block-config process.
        Assert.Empty(LoopbackFixture.ProcessesWith("singbox.block.json"));
    }

    [Theory]
    [InlineData("install", new[] { "sc.exe create RalmeBexService binPath= ", "sc.exe start RalmeBexService" })]
    [InlineData("uninstall", new[] { "sc.exe stop RalmeBexService", "sc.exe delete RalmeBexService" })]
    public async Task ServiceInstaller_RunsScCommands(string verb, string[] expected)
    {
        var stubs = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "sc.exe"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "RalmeBexService.dll")}\" {verb}")
        {
            RedirectStandardOutput = true,
        };
        // The stub folder goes first on PATH, so the stub answers instead of any real sc.exe. The
        // ':' separator means PATH is in Unix form.
        psi.Environment["PATH"] = Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using var p = Process.Start(psi)!;
        var output = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();

        Assert.Equal(0, p.ExitCode);
        // The create line stops at "binPath= " because the exe path differs between machines.
        foreach (var line in expected) Assert.Contains(line, output);
    }
}
