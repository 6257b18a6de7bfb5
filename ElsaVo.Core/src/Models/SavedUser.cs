using System.Text.Json.Serialization;

namespace ElsaVo.Core.Models;

/// <summary>
/// 本地保存的登录信息：token / uid / expireAt / deviceId / password / username / deviceToken。
/// </summary>
public sealed record SavedUser(
    [property: JsonPropertyName("uid")]         string Uid = "",
    [property: JsonPropertyName("expireAt")]    long   ExpireAt = 0,
    [property: JsonPropertyName("token")]       string Token = "",            // 登录成功后服务端给的 access_token
    [property: JsonPropertyName("deviceId")]    string DeviceId = "",         // 本机设备标识
    [property: JsonPropertyName("password")]    string Password = "",
    [property: JsonPropertyName("username")]    string Username = "",
    [property: JsonPropertyName("deviceToken")] string DeviceToken = "");     // 登录返回的设备态 token
