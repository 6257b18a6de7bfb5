/*
 * Data shapes for values exchanged with the server: a Google binding status record with explicit
 * JSON names, the remote configuration with its update info, server entries and notifications, a
 * disconnect signal and the user's account status. They carry no behaviour of their own; their
 * defaults keep string and list members non-null when no value is supplied.
 */
using System.Text.Json.Serialization;

namespace ElsaVo.Core.Models;

/// <summary>
/// Each parameter maps to a snake_case JSON name and has a default, so a payload that omits a field
/// yields false, an empty string or zero for it.
/// </summary>
public sealed record GoogleStatusResponse(
    [property: JsonPropertyName("bound")] bool Bound = false,
    [property: JsonPropertyName("email_masked")] string EmailMasked = "",
    [property: JsonPropertyName("bound_at")] long BoundAt = 0,
    [property: JsonPropertyName("has_password")] bool HasPassword = false);

/// <summary>云端配置。</summary>
public class RemoteConfig
{
    public string Version { get; set; } = "1.0";
    public AppUpdateInfo App { get; set; } = new();
    /// <summary>
    /// Servers and Notifications start as empty lists, so code can iterate them even when nothing
    /// was assigned.
    /// </summary>
    public List<ServerConfig> Servers { get; set; } = [];
    public List<NotificationItem> Notifications { get; set; } = [];
}

/// <summary>客户端更新信息（云端配置 app 字段）。</summary>
public class AppUpdateInfo
{
    public string LatestVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public bool ForceUpdate { get; set; }
    public string UpdateMessage { get; set; } = "";
    public string Sha256Hash { get; set; } = "";
}

/// <summary>节点配置（云端配置 servers 数组的一项）。</summary>
public class ServerConfig
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Country { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public string Protocol { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string Flow { get; set; } = "";
    public string Encryption { get; set; } = "";
    public string Network { get; set; } = "";
    public string Security { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string ShortId { get; set; } = "";
    /// <summary>
    /// SpiderX defaults to "/" rather than an empty string, unlike the other text settings of a
    /// server entry.
    /// </summary>
    public string SpiderX { get; set; } = "/";
    public bool IsRecommend { get; set; }
    // Hysteria 2
    public string Password { get; set; } = "";
    public int UpMbps { get; set; } = 100;
    public int DownMbps { get; set; } = 100;
    public string ObfsType { get; set; } = "";
    public string ObfsPassword { get; set; } = "";
}

/// <summary>远程踢下线信号</summary>
public class DisconnectSignal
{
    /// <summary>
    /// Disconnect defaults to false, so a signal built without values does not request
    /// disconnection, and Reason stays an empty string.
    /// </summary>
    public bool Disconnect { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>用户状态</summary>
public class UserStatus
{
    /// <summary>用户 UID</summary>
    public string Uid { get; set; } = "";

    /// <summary>订阅到期时间（Unix 毫秒）， 0 = 永不过期</summary>
    public long ExpireAt { get; set; }

    /// <summary>是否已过期（服务端判断 now > expireAt）</summary>
    public bool Expired { get; set; }

    /// <summary>是否已启用</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>是否被封禁</summary>
    public bool Banned { get; set; }

    /// <summary>封禁原因</summary>
    public string BanReason { get; set; } = "";

    /// <summary>封禁截止时间（Unix 毫秒），0 = 永久；有值表示封禁已过期可解除</summary>
    public long BannedUntil { get; set; }

    /// <summary>累计上传字节数</summary>
    public long UploadBytes { get; set; }

    /// <summary>累计下载字节数</summary>
    public long DownloadBytes { get; set; }

    /// <summary>总流量额度（字节），0 = 不限</summary>
    public long TotalBytesLimit { get; set; }

    /// <summary>是否超流量（服务端判断 totalUsed >= totalBytesLimit）</summary>
    public bool TrafficExceeded { get; set; }

    /// <summary>已用流量 = upload + download（服务端计算）</summary>
    public long TotalUsed { get; set; }
}
