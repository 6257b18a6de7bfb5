/*
 * Starts and stops the VPN for a ServerConfig, offers running and TUN liveness checks, and streams
 * log lines through LogReceived.
 */
using ElsaVo.Core.Models;

namespace ElsaVo.Core.Interfaces;

public interface IVpnManager : IDisposable
{
    string SingBoxPath { get; set; }

    string ConfigPath { get; }

    bool IsRunning { get; }

    bool IsTunAlive();

    event EventHandler<string>? LogReceived;

    Task StartAsync(ServerConfig server, NetworkMode mode = NetworkMode.Global,
        IReadOnlyList<string>? blockedHosts = null, CancellationToken ct = default);

    Task StopAsync();
}
