using System.Text.Json.Serialization;

namespace ElsaVo.Core.Models;

/// <summary>账号注册请求（账号+邮箱模式）。</summary>
public sealed record AccountRegisterRequest(
    [property: JsonPropertyName("username")]    string Username,
    [property: JsonPropertyName("password")]    string Password,
    [property: JsonPropertyName("email")]       string Email,
    [property: JsonPropertyName("emailCode")]   string EmailCode,
    [property: JsonPropertyName("deviceId")]    string? DeviceId = null,
    [property: JsonPropertyName("deviceName")]  string? DeviceName = null,
    [property: JsonPropertyName("captchaId")]   string? CaptchaId = null,
    [property: JsonPropertyName("captchaCode")] string? CaptchaCode = null);

/// <summary>注册邮箱验证码请求。</summary>
public sealed record RegisterEmailCodeRequest(
    [property: JsonPropertyName("email")]       string Email,
    [property: JsonPropertyName("captchaId")]   string? CaptchaId = null,
    [property: JsonPropertyName("captchaCode")] string? CaptchaCode = null);

/// <summary>注册邮箱验证码响应 data。</summary>
public sealed record EmailCodeResponse(
    [property: JsonPropertyName("sent")]    bool   Sent = false,
    [property: JsonPropertyName("message")] string Message = "");

/// <summary>账号登录请求。</summary>
public sealed record AccountLoginRequest(
    [property: JsonPropertyName("username")]    string Username,
    [property: JsonPropertyName("password")]    string Password,
    [property: JsonPropertyName("deviceId")]    string? DeviceId = null,
    [property: JsonPropertyName("deviceName")]  string? DeviceName = null,
    [property: JsonPropertyName("captchaId")]   string? CaptchaId = null,
    [property: JsonPropertyName("captchaCode")] string? CaptchaCode = null);
