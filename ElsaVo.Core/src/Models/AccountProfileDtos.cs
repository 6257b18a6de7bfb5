/*
 * Records describe the captcha, change-password and device-unbind exchanges, with JsonPropertyName
 * fixing each serialized key to its camelCase name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElsaVo.Core.Models;

public sealed record CaptchaResponse(
    [property: JsonPropertyName("captchaId")] string? CaptchaId,
    [property: JsonPropertyName("base64Image")] string? Base64Image);

public sealed record ChangePasswordRequest(
    [property: JsonPropertyName("oldPassword")] string? OldPassword,
    [property: JsonPropertyName("newPassword")] string? NewPassword);

public sealed record UnbindDeviceRequest(
    [property: JsonPropertyName("deviceId")] string? DeviceId);

/// <summary>
/// Fields absent from the JSON take their parameter defaults: Success false, RemainingSeconds 0,
/// and Message and Error null.
/// </summary>
public sealed record UnbindDeviceResponse(
    [property: JsonPropertyName("success")] bool Success = false,
    [property: JsonPropertyName("message")] string? Message = null,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("remainingSeconds")] long RemainingSeconds = 0);
