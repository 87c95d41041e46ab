using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RalmeBex.Core.Util;

/// <summary>Two-letter country code and its name, both "" when a label names no country.</summary>
public readonly record struct CountryInfo(string Code, string DisplayName);

public static class CountryDetector
{
    private static readonly Regex CodeToken = new(@"(?<![A-Za-z])[A-Z]{2}(?![A-Za-z])");

    /// <summary>The country a server label names: a flag emoji first, else a standalone country code.</summary>
    public static CountryInfo Detect(string? label)
    {
        if (string.IsNullOrEmpty(label)) return new CountryInfo("", "");
        // A flag emoji is a pair of regional indicator symbols, U+1F1E6 ('A') to U+1F1FF ('Z').
        var runes = label.EnumerateRunes().ToArray();
        for (var i = 0; i + 1 < runes.Length; i++)
        {
            if (IsIndicator(runes[i]) && IsIndicator(runes[i + 1])
                && Lookup($"{(char)('A' + runes[i].Value - 0x1F1E6)}{(char)('A' + runes[i + 1].Value - 0x1F1E6)}") is { } flag)
                return flag;
        }
        foreach (Match m in CodeToken.Matches(label))
            if (Lookup(m.Value) is { } byCode) return byCode;
        return new CountryInfo("", "");
    }

    private static bool IsIndicator(Rune r) => r.Value is >= 0x1F1E6 and <= 0x1F1FF;

    private static CountryInfo? Lookup(string code)
    {
        try
        {
            var region = new RegionInfo(code);
            return new CountryInfo(region.TwoLetterISORegionName, region.DisplayName);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
