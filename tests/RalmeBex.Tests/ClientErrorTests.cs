using System.Net;
using System.Net.Sockets;
using RalmeBex.App.Services;
using RalmeBex.Core.Models;
using RalmeBex.Core.Util;

namespace RalmeBex.Tests;

/// <summary>Runs outside the loopback collection, so no service is serving the pipe.</summary>
public sealed class ClientErrorTests
{
    [Fact]
    public async Task ServiceVpnClient_WithoutService_SaysSo()
    {
        // No pipe is served, so connect must fail with a message saying the service is not
        // running.
        var client = new ServiceVpnClient();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.ConnectAsync(new ServerProfile { Protocol = ProxyProtocol.Vmess, Address = "127.0.0.1", Port = 1 }));
        Assert.Contains("не запущена", ex.Message);
        // Disconnect without a service must not throw and must leave the state Disconnected.
        await client.DisconnectAsync();
        Assert.Equal(VpnState.Disconnected, client.State);
    }

    [Fact]
    public async Task TcpPing_OpenPortMeasured_ClosedPortZero()
    {
        // Port 0 lets the OS choose a free port. After Stop the same port refuses, which measures
        // as 0.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.InRange(await TcpPing.MeasureAsync("127.0.0.1", port, 3000), 0, 2999);
        listener.Stop();
        Assert.Equal(0, await TcpPing.MeasureAsync("127.0.0.1", port, 3000));
    }
}
