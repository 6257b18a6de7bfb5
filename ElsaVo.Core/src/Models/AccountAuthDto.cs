/*
 * Immutable records carry the login and password-reset payloads, and each property is tied to a
 * camelCase JSON key through JsonPropertyName so System.Text.Json reads and writes those names.
 */
using System.Text.Json.Serialization;

namespace ElsaVo.Core.Models;

/// <summary>
/// ExpireAt is a non-nullable long with no default, so a response without it deserializes to 0,
/// while a missing DeviceToken stays null.
/// </summary>
public sealed record AccountLoginResponse(
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("uid")] string? Uid,
    [property: JsonPropertyName("expireAt")] long ExpireAt,
    [property: JsonPropertyName("deviceToken")] string? DeviceToken = null);

public sealed record PasswordResetRequestDto(
    [property: JsonPropertyName("username")] string? Username,
    [property: JsonPropertyName("captchaId")] string? CaptchaId = null,
    [property: JsonPropertyName("captchaCode")] string? CaptchaCode = null);

public sealed record PasswordResetResponse(
    [property: JsonPropertyName("sent")] bool Sent = false,
    [property: JsonPropertyName("message")] string Message = "");

/// <summary>
/// ResetCode and NewPassword fall back to empty strings rather than null, and the captcha fields
/// stay null when unset.
/// </summary>
public sealed record ForgotPasswordRequest(
    [property: JsonPropertyName("username")] string? Username,
    [property: JsonPropertyName("resetCode")] string ResetCode = "",
    [property: JsonPropertyName("newPassword")] string NewPassword = "",
    [property: JsonPropertyName("captchaId")] string? CaptchaId = null,
    [property: JsonPropertyName("captchaCode")] string? CaptchaCode = null);
