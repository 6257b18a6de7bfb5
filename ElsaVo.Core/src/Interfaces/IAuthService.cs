using ElsaVo.Core.Models;

namespace ElsaVo.Core.Interfaces;

/// <summary>
/// 认证服务接口 - 管理设备注册、激活和配置获取
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Device uid used by the status and disconnect-signal calls; kept separate from the account
    /// username.
    /// </summary>
    string Uid { get; }

    /// <summary>
    /// Token 过期时间（Unix 时间戳，秒）。
    /// 远端配置中此值为绝对 Unix 秒（对齐 ClientLoginResponse 契约）；
    /// <see cref="IAuthService.LoginAccountAsync"/> / <see cref="IAuthService.LoginWithGoogleAsync"/>
    /// / <see cref="IAuthService.RegisterAccountAsync"/> 登录/注册成功回调会把它设成真实过期时间，
    /// 由 <see cref="EnsureRegisteredAsync"/> 启动时检查触发自动重登；0 = 永不过期（极少发生）。
    /// </summary>
    long ExpireAt { get; }

    /// <summary>
    /// Settable so a login or registration result can replace the token in place.
    /// </summary>
    string Token { get; set; }

    string Username { get; }

    string DeviceId { get; }

    /// <summary>最近一次认证操作（设备注册 / 激活 / 获取配置）失败时的上下文化提示文案。</summary>
    string LastError { get; }

    /// <summary>最近一次认证操作失败对应的机器可读错误码。</summary>
    string? LastErrorCode { get; }

    /// <summary>是否拥有可用 token。用于客户端冷启动恢复登录态。</summary>
    bool IsLoggedIn { get; }

    /// <summary>
    /// Derived from ExpireAt; an ExpireAt of 0 means the token never expires.
    /// </summary>
    bool IsExpired { get; }

    /// <summary>
    /// Distinguishes username/password or Google accounts from devices registered only by device
    /// id.
    /// </summary>
    bool IsAccountUser { get; }

    /// <summary>
    /// 确保设备已注册并加载 token
    /// </summary>
    Task<bool> EnsureRegisteredAsync();

    /// <summary>
    /// 使用卡密激活设备
    /// </summary>
    Task<long> ActivateAsync(string code);

    /// <summary>
    /// 获取设备状态（注册、过期、累计在线等）
    /// </summary>
    Task<StatusResponse> GetStatusAsync();

    /// <summary>
    /// 获取并解密远端配置（优先使用缓存）。
    /// 当登录设备已失效（TOKEN_INVALID / DEVICE_NOT_FOUND / DEVICE_DEACTIVATED / DEVICE_REPLACED）时抛
    /// <see cref="DeviceInvalidatedException"/>（其 <c>Kind</c> 区分具体类型）；
    /// 调用方应丢弃本地登录态并强制重新登录。**不要**再依赖返回 null 来判定"可安全清空"，
    /// 那样会把 DB 故障误清为登出。
    /// </summary>
    Task<RemoteConfig> FetchConfigAsync(bool forceRefresh = false);

    /// <summary>
    /// 获取远端配置，解密失败时自动强制刷新一次
    /// </summary>
    Task<RemoteConfig> GetConfigAsync();

    /// <summary>丢弃内存 + 数据库中的远端配置缓存，不发网络。用于手动退出登录等清理本地身份的场景。</summary>
    void ClearConfigCache();

    /// <summary>
    /// Disconnect is true when the server asks this client to disconnect; Reason carries the server's
    /// text for display.
    /// </summary>
    Task<(bool Disconnect, string Reason)> CheckDisconnectSignalAsync();

    /// <summary>
    /// Captcha id and code are optional and only sent when the server has asked for a captcha.
    /// </summary>
    Task<bool> RegisterAccountAsync(string username, string password, string email, string emailCode, string? captchaId = null, string? captchaCode = null);

    Task<EmailCodeResponse> RequestRegisterEmailCodeAsync(string email, string? captchaId = null, string? captchaCode = null);

    /// <summary>
    /// On success ExpireAt is set to the real expiry, so IsExpired and the startup check stay
    /// accurate.
    /// </summary>
    Task<bool> LoginAccountAsync(string username, string password, string? captchaId = null, string? captchaCode = null);

    Task<PasswordResetResponse> RequestPasswordResetAsync(string username, string? captchaId = null, string? captchaCode = null);

    Task<bool> ForgotPasswordAsync(string username, string resetCode, string newPassword, string? captchaId = null, string? captchaCode = null);

    Task<bool> ChangePasswordAsync(string oldPassword, string newPassword);

    /// <summary>
    /// Returns null when the request fails, so callers must not treat null as a completed unbind.
    /// </summary>
    Task<UnbindDeviceResponse?> UnbindDeviceAsync();

    Task<UnbindStatusResponse?> GetUnbindStatusAsync();

    /// <summary>
    /// The nonce must match the one placed in the Google request so the id_token can be checked
    /// against it.
    /// </summary>
    Task<bool> LoginWithGoogleAsync(string idToken, string nonce);

    Task<GoogleStatusResponse?> GetGoogleStatusAsync();

    Task<GoogleBindResponse?> BindGoogleAsync(string idToken, string? password = null);

    /// <summary>
    /// The password is optional, for accounts that can confirm the unbind without one.
    /// </summary>
    Task<GoogleBindResponse?> UnbindGoogleAsync(string? password = null);

    /// <summary>
    /// 退出登录：清理本地身份
    /// </summary>
    void Logout();
}
