using System.Text.Json.Serialization;

namespace ElsaVo.Core.Models;

/// <summary>
/// 设备注册后服务端返回的凭证和 token
/// </summary>
public sealed record RegisterResponse(
    [property: JsonPropertyName("uid")] string Uid,
    [property: JsonPropertyName("expireAt")] long ExpireAt,
    [property: JsonPropertyName("token")] string Token = "",
    [property: JsonPropertyName("deviceToken")] string? DeviceToken = null);

/// <summary>
/// 账号激活请求
/// </summary>
public sealed record ActivateRequest(
    [property: JsonPropertyName("uid")] string Uid,
    [property: JsonPropertyName("code")] string Code);

/// <summary>
/// 账号激活响应
/// </summary>
public sealed record ActivateResponse(
    [property: JsonPropertyName("expireAt")] long ExpireAt);

/// <summary>
/// 设备换取配置响应
/// </summary>
public sealed record ConfigResponse(
    [property: JsonPropertyName("data")] string Data = "",
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("banned")] bool Banned = false,
    [property: JsonPropertyName("bannedUntil")] long BannedUntil = 0,
    [property: JsonPropertyName("banReason")] string BanReason = "");

/// <summary>
/// 账号状态响应
/// </summary>
public sealed record StatusResponse(
    [property: JsonPropertyName("uid")] string Uid = "",
    [property: JsonPropertyName("expireAt")] long ExpireAt = 0,
    [property: JsonPropertyName("expired")] bool Expired = false,
    [property: JsonPropertyName("enabled")] bool Enabled = true,
    [property: JsonPropertyName("banned")] bool Banned = false,
    [property: JsonPropertyName("bannedUntil")] long BannedUntil = 0,
    [property: JsonPropertyName("banReason")] string BanReason = "",
    [property: JsonPropertyName("uploadBytes")] long UploadBytes = 0,
    [property: JsonPropertyName("downloadBytes")] long DownloadBytes = 0,
    [property: JsonPropertyName("totalBytesLimit")] long TotalBytesLimit = 0,
    [property: JsonPropertyName("trafficExceeded")] bool TrafficExceeded = false,
    [property: JsonPropertyName("totalUsed")] long TotalUsed = 0);

/// <summary>
/// 断连信号响应
/// </summary>
public sealed record DisconnectSignalResponse(
    [property: JsonPropertyName("disconnect")] bool Disconnect = false,
    [property: JsonPropertyName("reason")] string Reason = "");
