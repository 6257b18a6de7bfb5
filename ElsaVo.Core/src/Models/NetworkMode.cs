namespace ElsaVo.Core.Models;

/// <summary>
/// Chooses the routing rules passed to IVpnManager.StartAsync.
/// </summary>
public enum NetworkMode
{
    /// <summary>全局代理：所有流量走 VPN</summary>
    Global,

    /// <summary>大陆外 IP 走代理，大陆 IP 直连</summary>
    BypassChina
}
