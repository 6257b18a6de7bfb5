/*
 * Immutable record whose optional Password serializes under the JSON key "password" and is null
 * when it is not supplied.
 */
using System.Text.Json.Serialization;

namespace ElsaVo.Core.Models
{
    public sealed record GoogleUnbindRequest(
        [property: JsonPropertyName("password")] string? Password = null);
}
