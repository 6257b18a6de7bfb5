/*
 * Holds the current VpnState and TrafficData and raises StateChanged and TrafficChanged.
 * UpdateTraffic takes raw upload and download counts rather than a TrafficData object.
 */
using ElsaVo.Core.Vpn;

namespace ElsaVo.Core.Interfaces;

public interface IVpnStateService
{
    VpnState CurrentState { get; }

    string StateText { get; }

    string ErrorMessage { get; }

    bool IsVpnActive { get; }

    bool IsConnected { get; }

    TrafficData Traffic { get; }

    event Action<VpnState>? StateChanged;

    event Action<TrafficData>? TrafficChanged;

    void UpdateState(VpnState state, string? message = null);

    void UpdateTraffic(long upload, long download);

    void NotifyCurrentState();
}
