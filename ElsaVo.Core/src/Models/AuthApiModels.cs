/*
 * Records that carry the JSON bodies of the account API: the unbind status, a Google sign-in
 * request and result, and a Google bind request and result. Each JsonPropertyName pins the wire
 * name, so renaming a C# property leaves the JSON unchanged. Request and unbind names are
 * camelCase, while login and bind results use snake_case.
 */
using System.Text.Json.Serialization;

namespace ElsaVo.Core.Models;

/// <summary>
/// CanUnbind defaults to true, so a missing field reads as allowed, with every time field at zero.
/// </summary>
public sealed record UnbindStatusResponse(
    [property: JsonPropertyName("canUnbind")] bool CanUnbind = true,
    [property: JsonPropertyName("lastUnbindAt")] long LastUnbindAt = 0,
    [property: JsonPropertyName("nextUnbindAt")] long NextUnbindAt = 0,
    [property: JsonPropertyName("remainingSeconds")] long RemainingSeconds = 0);

/// <summary>
/// Only the token, nonce and device id are required; Platform is "windows" unless the caller passes
/// another value.
/// </summary>
public sealed record GoogleLoginRequest(
    [property: JsonPropertyName("idToken")] string IdToken,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("deviceName")] string? DeviceName = null,
    [property: JsonPropertyName("platform")] string Platform = "windows",
    [property: JsonPropertyName("appVersion")] string AppVersion = "");

/// <summary>
/// Success defaults to false, so a body without it reads as a failed login.
/// </summary>
public sealed record GoogleLoginResponse(
    [property: JsonPropertyName("success")] bool Success = false,
    [property: JsonPropertyName("is_new_user")] bool IsNewUser = false,
    [property: JsonPropertyName("uid")] string Uid = "",
    [property: JsonPropertyName("expire_at")] long ExpireAt = 0,
    [property: JsonPropertyName("token")] string Token = "",
    [property: JsonPropertyName("device_token")] string? DeviceToken = null,
    [property: JsonPropertyName("google")] GoogleInfo? Google = null);

public sealed record GoogleInfo(
    [property: JsonPropertyName("email_masked")] string EmailMasked = "",
    [property: JsonPropertyName("bound_at")] long BoundAt = 0);

/// <summary>
/// Password may be left null, since it is optional.
/// </summary>
public sealed record GoogleBindRequest(
    [property: JsonPropertyName("idToken")] string IdToken,
    [property: JsonPropertyName("password")] string? Password = null);

public sealed record GoogleBindResponse(
    [property: JsonPropertyName("success")] bool Success = false,
    [property: JsonPropertyName("bound")] bool Bound = false,
    [property: JsonPropertyName("google")] GoogleInfo? Google = null);
