using System.Security.Cryptography;
using System.Text;

namespace RalmeBex.Core.Util;

/// <summary>One id for this machine (sent to subscription panels as x-hwid).</summary>
public static class DeviceId
{
    private static readonly Lazy<string> Value = new(() => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes($"RalmeBex|{Environment.MachineName}|{Environment.OSVersion.Platform}")))[..32].ToLowerInvariant());

    public static string Get() => Value.Value;
}
