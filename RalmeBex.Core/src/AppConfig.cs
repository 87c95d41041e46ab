/*
 * Holds the client's persisted settings and round-trips them as indented JSON under the user's
 * application-data folder. Load falls back to defaults when the file is missing, reads as JSON
 * null, or fails to read or parse. Save writes the whole object, creating the folder first.
 */
using System.Text.Json;
using RalmeBex.Core.Models;

namespace RalmeBex.Core;

/// <summary>Persisted settings: current server, autodial, start behaviour.</summary>
public sealed class AppConfig
{
    /// <summary>
    /// Null properties are left out on write, so an unset SelectedServerId or Title never appears
    /// in the file and reads back as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public string? SelectedServerId { get; set; }
    public bool AutoConnectOnStart { get; set; }
    public bool StartMinimized { get; set; }
    public bool KillSwitch { get; set; }

    /// <summary>Subscription sources the client pulls from.</summary>
    public List<SubscriptionEntry> Subscriptions { get; set; } = new();

    /// <summary>Closing the window minimises to tray instead of quitting.</summary>
    public bool CloseToTray { get; set; } = true;

    public bool AutoUpdateSubscriptions { get; set; } = true;

    public SplitTunnelConfig SplitTunnel { get; set; } = new();

    public static string DefaultPath =>
        Path.Combine(DataDir, "config.json");

    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalmeBex");

    public static AppConfig Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (File.Exists(path))
            {
                var cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOpts);
                // A file holding just "null" deserializes to null, so defaults are used.
                return cfg ?? new AppConfig();
            }
        }
        catch
        {
            // corrupt config — start fresh
        }

        return new AppConfig();
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        // CreateDirectory does nothing when the folder already exists, so the first Save creates
        // it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
    }

    public sealed class SubscriptionEntry
    {
        public string Url { get; set; } = "";
        public string? UserAgent { get; set; }
        public string? Title { get; set; }
        public DateTimeOffset? LastUpdated { get; set; }
    }
}
