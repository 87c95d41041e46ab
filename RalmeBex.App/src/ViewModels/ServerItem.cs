using RalmeBex.Core.Models;
using RalmeBex.Core.Util;

namespace RalmeBex.App.ViewModels;

/// <summary>A server in the list: its profile, what the row shows, selection and ping.</summary>
public sealed class ServerItem : ObservableObject
{
    private bool _isSelected;
    private int _latencyMs;

    public ServerItem(ServerProfile profile)
    {
        Profile = profile;
        var code = CountryDetector.Detect(profile.DisplayLabel).Code;
        FlagUri = code.Length == 0 ? null : $"https://flagcdn.com/w40/{code.ToLowerInvariant()}.png";
    }

    public ServerProfile Profile { get; }
    public string Name => Profile.DisplayLabel;
    public string Protocol => Profile.Protocol.ToString();
    public string Transport => Profile.Network;

    /// <summary>A server with no address or port (a panel's notice line) can't be picked.</summary>
    public bool IsSelectable => Profile.Address.Length > 0 && Profile.Port > 0;

    /// <summary>URI of the country flag, null when the label names no country.</summary>
    public string? FlagUri { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>TCP connect time in ms; 0 — not measured or unreachable.</summary>
    public int LatencyMs
    {
        get => _latencyMs;
        set => SetField(ref _latencyMs, value);
    }
}
