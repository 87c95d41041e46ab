using System.Text;

namespace RalmeBex.Core.Util;

public static class Base64Util
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Decodes standard or URL-safe base64, padding optional, line breaks ignored. Returns null
    /// when the input is not base64 or does not decode to UTF-8 text.
    /// </summary>
    public static string? TryDecodeString(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var b = new StringBuilder(s.Length + 3);
        foreach (var c in s)
        {
            if (char.IsWhiteSpace(c)) continue;
            b.Append(c switch { '-' => '+', '_' => '/', _ => c });
        }
        var text = b.ToString().TrimEnd('=');
        if (text.Length % 4 == 1) return null;
        text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
        var bytes = new byte[text.Length];
        if (!Convert.TryFromBase64String(text, bytes, out var n)) return null;
        try { return StrictUtf8.GetString(bytes, 0, n); }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>Only base64 characters (either alphabet, padding and line breaks).</summary>
    public static bool LooksLikeBase64(string s) =>
        s.Length >= 4 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '-' or '_' or '=' || char.IsWhiteSpace(c));

    /// <summary>
    /// Header values of subscriptions: "base64:…" or bare base64 text is decoded, anything else
    /// comes back as is.
    /// </summary>
    public static string DecodeMaybeBase64(string value)
    {
        var v = value.Trim();
        if (v.StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
            return TryDecodeString(v[7..]) ?? v;
        if (v.Length % 4 != 0 || !LooksLikeBase64(v) || v.Any(char.IsWhiteSpace)) return v;
        var decoded = TryDecodeString(v);
        return decoded is null || decoded.Any(c => char.IsControl(c) && c is not '\n' and not '\r') ? v : decoded;
    }
}
