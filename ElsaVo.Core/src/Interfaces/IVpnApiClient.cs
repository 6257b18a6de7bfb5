/*
 * Declares the server calls for device registration and activation, the encrypted config, status
 * and disconnect polling, captcha, account registration, login and password flows, device
 * unbinding, and Google login, bind, unbind and status. Token is the only state it exposes, and it
 * is settable and nullable. Most calls return a nullable response object; ForgotPasswordAsync and
 * ChangePasswordAsync return bool instead.
 */
using ElsaVo.Core.Models;

namespace ElsaVo.Core.Interfaces;

public interface IVpnApiClient
{
    string? Token { get; set; }

    Task<RegisterResponse?> RegisterAsync(string deviceId, string password, string? deviceName = null, string? deviceToken = null);

    Task<ActivateResponse?> ActivateAsync(string uid, string code);

    /// <summary>
    /// Takes no uid or device id, unlike the status and disconnect-signal calls below.
    /// </summary>
    Task<ConfigResponse?> GetEncryptedConfigAsync();

    Task<StatusResponse?> GetStatusAsync(string uid);

    Task<DisconnectSignalResponse?> CheckDisconnectSignalAsync(string uid);

    Task<CaptchaResponse?> GetCaptchaAsync();

    Task<RegisterResponse?> RegisterAccountAsync(string username, string password, string email, string emailCode, string? deviceId = null, string? deviceName = null, string? captchaId = null, string? captchaCode = null);

    Task<EmailCodeResponse?> RequestRegisterEmailCodeAsync(string email, string? captchaId = null, string? captchaCode = null);

    Task<AccountLoginResponse?> LoginAccountAsync(string username, string password, string? deviceId = null, string? deviceName = null, string? captchaId = null, string? captchaCode = null);

    Task<bool> ForgotPasswordAsync(string username, string resetCode, string newPassword, string? captchaId = null, string? captchaCode = null);

    Task<PasswordResetResponse?> RequestPasswordResetAsync(string username, string? captchaId = null, string? captchaCode = null);

    Task<bool> ChangePasswordAsync(string oldPassword, string newPassword);

    /// <summary>
    /// Needs an explicit deviceId, whereas IAuthService.UnbindDeviceAsync takes no argument.
    /// </summary>
    Task<UnbindDeviceResponse?> UnbindDeviceAsync(string deviceId);

    Task<UnbindStatusResponse?> GetUnbindStatusAsync();

    /// <summary>
    /// deviceId is required here but optional in LoginAccountAsync and RegisterAccountAsync.
    /// </summary>
    Task<GoogleLoginResponse?> GoogleLoginAsync(string idToken, string nonce,
        string deviceId, string? deviceName = null);

    Task<GoogleBindResponse?> GoogleBindAsync(string idToken, string? password = null);

    Task<GoogleBindResponse?> GoogleUnbindAsync(string? password = null);

    Task<GoogleStatusResponse?> GoogleStatusAsync();
}
