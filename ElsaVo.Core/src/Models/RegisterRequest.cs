/*
 * Holds registration input (a device ID and password, plus an optional device name and token)
 * under camelCase JSON keys.
 */
using System.Text.Json.Serialization;

namespace ElsaVo.Core.Models;

/// <summary>
/// The device name and token default to null when a caller omits them.
/// </summary>
public sealed record RegisterRequest(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("deviceName")] string? DeviceName = null,
    [property: JsonPropertyName("deviceToken")] string? DeviceToken = null);
