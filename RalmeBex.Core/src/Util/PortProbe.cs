using System.Net;
using System.Net.Sockets;

namespace RalmeBex.Core.Util;

public static class PortProbe
{
    /// <summary>True once 127.0.0.1:port accepts a connection; false when timeoutMs passes first.</summary>
    public static async Task<bool> WaitForListeningAsync(int port, int timeoutMs, CancellationToken ct = default)
    {
        // A connect attempt always runs before the deadline is checked, even when timeoutMs is 0.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port, ct);
                return true;
            }
            catch (SocketException)
            {
            }
            if (Environment.TickCount64 >= deadline) return false;
            // Polls every 100 ms. Cancelling ct throws instead of returning false.
            await Task.Delay(100, ct);
        }
    }
}
