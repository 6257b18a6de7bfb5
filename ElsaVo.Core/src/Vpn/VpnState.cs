/*
 * Defines the seven VpnState values and the TrafficData snapshot that IVpnStateService exposes
 * through CurrentState, Traffic and its change events.
 */
namespace ElsaVo.Core.Vpn;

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

/// <summary>流量统计：累计字节数与距上次更新的增量（字节/次）。</summary>
public class TrafficData
{
    public long UploadBytes { get; set; }
    public long DownloadBytes { get; set; }
    public long UploadSpeed { get; set; }
    public long DownloadSpeed { get; set; }
}
