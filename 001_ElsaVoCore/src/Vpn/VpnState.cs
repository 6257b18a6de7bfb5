namespace ElsaVo.Core.Vpn;

/// <summary>
/// Idle is the state before any attempt; Disconnected is the state after a session has ended.
/// </summary>
public enum VpnState
{
    Idle,
    Connecting,
    Connected,
    Reconnecting,
    Disconnecting,
    Disconnected,
    Error,
}
