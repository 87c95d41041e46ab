namespace RalmeBex.Core.Util;

public static class Humanize
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>1536 → "1.5 KB" (units of 1024).</summary>
    public static string Bytes(long bytes)
    {
        double v = bytes;
        var i = 0;
        // Stops at PB, so larger sizes stay in PB. Below 1024 the exact count is printed, e.g.
        // 1023 → "1023 B".
        while (Math.Abs(v) >= 1024 && i < Units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{bytes} B" : $"{v:0.#} {Units[i]}";
    }

    /// <summary>
    /// The cast drops the fraction, so 1023.9 B/s shows as "1023 B/s".
    /// </summary>
    public static string Speed(double bytesPerSecond) => Bytes((long)bytesPerSecond) + "/s";
}
