using System.Diagnostics;
using System.Net.Sockets;

namespace RalmeBex.Core.Util;

public static class TcpPing
{
    /// <summary>
    /// Time a TCP connect to host:port. Returns the elapsed milliseconds, or 0 if the host
    /// is unreachable or the connect timed out — callers treat 0 as "no measurement".
    /// A successful connect does not transfer any data; it only measures the handshake.
    /// </summary>
    public static async Task<int> MeasureAsync(string host, int port, int timeoutMs = 3000)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            var connect = client.ConnectAsync(host, port);
            var winner = await Task.WhenAny(connect, Task.Delay(timeoutMs));
            if (winner != connect || !client.Connected) return 0;
            sw.Stop();
            // Under a millisecond still counts as measured, so it is reported as 1 and not 0.
            return Math.Max(1, (int)sw.ElapsedMilliseconds);
        }
        catch
        {
            return 0;
        }
    }
}
