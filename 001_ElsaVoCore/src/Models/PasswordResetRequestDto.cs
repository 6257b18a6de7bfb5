using System.Text.Json.Serialization;

namespace ElsaVo.Core.Models
{
    /// <summary>
    /// CaptchaId and CaptchaCode are nullable, so a request can carry a username with no captcha
    /// values. Their JSON names are fixed by the attributes, not by the naming policy.
    /// </summary>
    public sealed record PasswordResetRequestDto(
        [property: JsonPropertyName("username")] string Username,
        [property: JsonPropertyName("captchaId")] string? CaptchaId,
        [property: JsonPropertyName("captchaCode")] string? CaptchaCode);
}
