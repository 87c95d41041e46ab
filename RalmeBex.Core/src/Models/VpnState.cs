namespace RalmeBex.Core.Models;

public enum VpnState
{
    Disconnected,
    Connecting,
    Verifying,
    Connected,
    Blocked,
    Error,
}
