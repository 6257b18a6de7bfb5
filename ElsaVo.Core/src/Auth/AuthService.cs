/*
 * Keeps the client's sign-in state and its remote configuration. A device identity (device id plus
 * password) is stored in user.json and mirrored to the current-user registry. The bearer token
 * lives on the API client, and account fields come back from registration or login.
 * EnsureRegisteredAsync, called first by GetStatusAsync and FetchConfigAsync, runs under a
 * one-slot semaphore. It keeps a valid token, re-registers the same identity once the JWT has
 * expired, or registers afresh. Each successful register or login overwrites Uid and ExpireAt and
 * persists through SaveUser. Config is fetched encrypted, decrypted with an AES key from the
 * environment, and cached for ten minutes in memory and per uid on disk.
 */
using System.Net.Http;
using System.Text.Json;
using ElsaVo.Core.Api;
using ElsaVo.Core.Crypto;
using ElsaVo.Core.Diagnostics;
using ElsaVo.Core.Interfaces;
using ElsaVo.Core.Models;
using ElsaVo.Core.Serialization;

namespace ElsaVo.Core.Auth;

public class AuthService : IAuthService
{
    private readonly IVpnApiClient _api;
    private readonly string _dataDir;
    private readonly string _userFilePath;
    private readonly string _configCachePath;
    private RemoteConfig? _cachedConfig;
    private string? _cachedConfigUid; // 配置缓存关联的 uid，用于检测账号切换
    /// <summary>
    /// Shared freshness window: GetConfigAsync serves memory within it, and FetchConfigAsync's
    /// failure path falls back to memory only within it.
    /// </summary>
    private static readonly TimeSpan CacheInterval = TimeSpan.FromMinutes(10);

    /// <summary>按当前 uid 返回配置缓存文件路径</summary>
    private string GetConfigCachePath()
    {
        // One file per account, e.g. Uid "42" gives config_cache_42.json; with no Uid it is the
        // shared config_cache.json. Every name matches the config_cache*.json pattern that
        // re-registration, ClearConfigCache and Logout delete.
        if (!string.IsNullOrEmpty(Uid))
            return Path.Combine(_dataDir, $"config_cache_{Uid}.json");
        return _configCachePath;
    }

    public string? Uid { get; private set; }
    public long ExpireAt { get; private set; }
    /// <summary>
    /// Not stored here: reads and writes go straight to the API client, so assigning Token changes
    /// what later requests carry.
    /// </summary>
    public string? Token { get => _api.Token; set => _api.Token = value; }
    public string? Username { get; private set; }
    public string? DeviceId => _deviceId;
    /// <summary>
    /// Device-only registration never sets Username, while account, Google and saved-user loading
    /// do, so this separates those sessions.
    /// </summary>
    public bool IsAccountUser => !string.IsNullOrEmpty(Username);
    public string? LastError { get; private set; }
    public string? LastErrorCode { get; private set; }

    private string? _deviceId;
    /// <summary>
    /// The device password sent on device registration, not an account password;
    /// RegisterAccountAsync and LoginAccountAsync never store theirs here.
    /// </summary>
    private string? _password;
    private string? _deviceToken;
    /// <summary>
    /// MinValue makes "now minus last fetch" far larger than CacheInterval, so nothing counts as
    /// fresh until a fetch succeeds.
    /// </summary>
    private DateTime _lastConfigFetch = DateTime.MinValue;
    /// <summary>
    /// One slot, so concurrent EnsureRegisteredAsync callers queue; the second sees the first one's
    /// result instead of registering again.
    /// </summary>
    private readonly SemaphoreSlim _registerLock = new(1, 1);

    public AuthService(IVpnApiClient api, string? dataDir = null)
    {
        _api = api;
        _dataDir = dataDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElsaVo");
        Directory.CreateDirectory(_dataDir);
        _userFilePath = Path.Combine(_dataDir, "user.json");
        _configCachePath = Path.Combine(_dataDir, "config_cache.json");

        LoadSavedUser();
    }

    public bool IsLoggedIn => !string.IsNullOrEmpty(Uid);

    /// <summary>
    /// ExpireAt is Unix seconds, and 0 is treated as not expired; e.g. ExpireAt 100 is expired at
    /// any current time, ExpireAt 0 never is.
    /// </summary>
    public bool IsExpired => ExpireAt > 0 && ExpireAt < DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public bool IsTokenExpired => IsTokenJwtExpired();

    /// <summary>
    /// Reads only the exp claim of the JWT payload. No token, fewer than two segments, or any
    /// decode or parse failure counts as expired, which sends EnsureRegisteredAsync into
    /// re-registration.
    /// </summary>
    private bool IsTokenJwtExpired()
    {
        var token = Token;
        if (string.IsNullOrEmpty(token)) return true;
        try
        {
            var parts = token.Split('.');
            if (parts.Length < 2) return true;
            // The middle segment is base64url; mapping '-' and '_' back and padding to a multiple
            // of four makes it acceptable to Convert.FromBase64String, e.g. length 10 gives 10 % 4
            // = 2 and two '=' are appended.
            var payload = parts[1]
                .Replace('-', '+')
                .Replace('_', '/');
            var padding = payload.Length % 4;
            if (padding > 0) payload += new string('=', 4 - padding);
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("exp", out var expEl))
            {
                // A non-integer exp makes GetInt64 throw, and the catch below reports expired.
                var exp = expEl.GetInt64();
                return DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp;
            }
            // A token without exp is treated as never expiring.
            return false;
        }
        catch { return true; }
    }

    /// <summary>
    /// Runs from the constructor. Empty strings written by SaveUser map back to null so
    /// IsNullOrEmpty checks stay uniform. The token, password and device token are DPAPI-decrypted,
    /// and any failure leaves the remaining fields null.
    /// </summary>
    private void LoadSavedUser()
    {
        try
        {
            if (File.Exists(_userFilePath))
            {
                var json = File.ReadAllText(_userFilePath);
                var user = JsonSerializer.Deserialize(json, AppJsonContext.Default.SavedUser);
                if (user != null)
                {
                    Uid = string.IsNullOrEmpty(user.Uid) ? null : user.Uid;
                    ExpireAt = user.ExpireAt;
                    Token = string.IsNullOrEmpty(user.Token) ? null : DpapiHelper.Decrypt(user.Token);
                    _deviceId = string.IsNullOrEmpty(user.DeviceId) ? null : user.DeviceId;
                    _password = string.IsNullOrEmpty(user.Password) ? null : DpapiHelper.Decrypt(user.Password);
                    Username = string.IsNullOrEmpty(user.Username) ? null : user.Username;
                    _deviceToken = string.IsNullOrEmpty(user.DeviceToken) ? null : DpapiHelper.Decrypt(user.DeviceToken);
                }
            }
        }
        catch { }

        // When user.json is missing or unreadable, the device identity is recovered from the
        // registry, so the same deviceId survives deleting the data folder; a missing password
        // gets a new random one, as in RegisterNewAsync.
        if (string.IsNullOrEmpty(_deviceId))
        {
            var regId = ReadRegistryValue(RegistryDeviceIdName);
            if (!string.IsNullOrEmpty(regId))
            {
                _deviceId = regId;
                _password = ReadRegistryValue(RegistryPasswordName) ?? Guid.NewGuid().ToString();
            }
        }

        // Rewritten on every start so the registry copy always matches the identity in use;
        // WriteRegistryValue encrypts the password.
        if (!string.IsNullOrEmpty(_deviceId))
        {
            WriteRegistryValue(RegistryDeviceIdName, _deviceId);
            if (!string.IsNullOrEmpty(_password))
                WriteRegistryValue(RegistryPasswordName, _password);
        }
    }

    /// <summary>
    /// Nulls become empty strings, matching LoadSavedUser's mapping back. Secrets are
    /// DPAPI-encrypted, and write failures are swallowed, so memory may run ahead of the file.
    /// </summary>
    private void SaveUser()
    {
        try
        {
            var user = new SavedUser(Uid ?? "", ExpireAt, DpapiHelper.Encrypt(Token ?? ""), _deviceId ?? "", DpapiHelper.Encrypt(_password ?? ""), Username ?? "", DpapiHelper.Encrypt(_deviceToken ?? ""));
            var json = JsonSerializer.Serialize(user, AppJsonContext.Default.SavedUser);
            File.WriteAllText(_userFilePath, json);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// SHA-256 of a random GUID string: 32 bytes, rendered as 64 lowercase hex characters.
    /// </summary>
    public static string GenerateDeviceId()
    {
        var guid = Guid.NewGuid().ToString();
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(guid));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Three cases: a logged-in, unexpired token returns true without a network call; a logged-in,
    /// expired one re-registers; anything else registers new. False only comes from a failed
    /// DoRegisterAsync.
    /// </summary>
    public async Task<bool> EnsureRegisteredAsync()
    {
        await _registerLock.WaitAsync();
        try
        {
            if (IsLoggedIn && !IsTokenExpired)
                return true;
            if (IsLoggedIn && IsTokenExpired)
                return await ReRegisterAsync();
            return await RegisterNewAsync();
        }
        finally
        {
            _registerLock.Release();
        }
    }

    /// <summary>Creates a device id and password when no device identity exists yet.</summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_deviceId))]
    private void EnsureDeviceIdentity()
    {
        if (string.IsNullOrEmpty(_deviceId))
        {
            _deviceId = GenerateDeviceId();
            _password = Guid.NewGuid().ToString();
        }
    }

    /// <summary>
    /// The registry is consulted before EnsureDeviceIdentity so a stored identity is reused instead
    /// of a fresh one being generated.
    /// </summary>
    private async Task<bool> RegisterNewAsync()
    {
        if (string.IsNullOrEmpty(_deviceId))
        {
            var regId = ReadRegistryValue(RegistryDeviceIdName);
            if (!string.IsNullOrEmpty(regId))
            {
                _deviceId = regId;
                _password = ReadRegistryValue(RegistryPasswordName) ?? Guid.NewGuid().ToString();
            }
        }

        EnsureDeviceIdentity();

        return await DoRegisterAsync();
    }

    /// <summary>Token 过期后重新注册：保留 deviceId/password（唯一身份），清除旧认证状态</summary>
    private async Task<bool> ReRegisterAsync()
    {
        try
        {
            // The server may hand back a different uid, so cache files for every uid are deleted,
            // and the memory cache and fetch time are reset so the next GetConfigAsync fetches.
            // This is best-effort: an IO failure skips the remaining resets.
            foreach (var cachePath in Directory.GetFiles(_dataDir, "config_cache*.json"))
                File.Delete(cachePath);
            _cachedConfig = null;
            _lastConfigFetch = DateTime.MinValue;
            _cachedConfigUid = null;
        }
        catch { }

        EnsureDeviceIdentity();

        return await DoRegisterAsync();
    }

    /// <summary>
    /// The null-forgiving uses rely on callers running EnsureDeviceIdentity first. Any prior device
    /// token is sent along. Any exception returns false, leaving fields as they were before the
    /// call.
    /// </summary>
    private async Task<bool> DoRegisterAsync()
    {
        try
        {
            var response = await _api.RegisterAsync(_deviceId!, _password!, null, _deviceToken);
            Uid = response.Uid;
            ExpireAt = response.ExpireAt;
            if (!string.IsNullOrEmpty(response.Token))
                Token = response.Token;
            if (!string.IsNullOrEmpty(response.DeviceToken))
                _deviceToken = response.DeviceToken;
            SaveUser();
            // Registry entries are refreshed on each success so a deleted data folder still
            // recovers this identity.
            WriteRegistryValue(RegistryDeviceIdName, _deviceId!);
            WriteRegistryValue(RegistryPasswordName, _password!);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Requires a uid; API errors propagate to the caller, while the new expiry is stored and
    /// persisted only on success.
    /// </summary>
    public async Task<long> ActivateAsync(string code)
    {
        if (Uid == null) throw new InvalidOperationException("未登录");
        var response = await _api.ActivateAsync(Uid, code);
        ExpireAt = response.ExpireAt;
        SaveUser();
        return response.ExpireAt;
    }

    public async Task<StatusResponse> GetStatusAsync()
    {
        if (Uid == null) throw new InvalidOperationException("未登录");
        // May re-register and change Uid; the request below reads Uid after this await, so it uses
        // the current value.
        await EnsureRegisteredAsync();
        var response = await _api.GetStatusAsync(Uid);
        ExpireAt = response.ExpireAt;
        SaveUser();
        return response;
    }

    public async Task<RemoteConfig> FetchConfigAsync(bool forceRefresh = false)
    {
        await EnsureRegisteredAsync();

        try
        {
            var response = await _api.GetEncryptedConfigAsync();

            // Read on every call. A missing key throws inside the try, so it ends in the generic
            // catch and falls back to cached config like a network failure.
            var aesKey = Environment.GetEnvironmentVariable("LANVEREL_AES_KEY");
            if (string.IsNullOrEmpty(aesKey))
            {
                throw new Exception("AES 密钥未配置");
            }

            var json = AesGcmCrypto.Decrypt(response.Data, aesKey);
            var config = ParseConfig(json);

            // Config, time and owning uid are set together, so GetConfigAsync can judge both
            // freshness and account.
            _cachedConfig = config;
            _lastConfigFetch = DateTime.UtcNow;
            _cachedConfigUid = Uid;

            // The decrypted JSON is re-encrypted with DPAPI for disk. If this write throws, the
            // catch runs; a non-forced call then returns the config just cached in memory.
            File.WriteAllText(GetConfigCachePath(), DpapiHelper.Encrypt(json));
            return config;
        }
        catch (BanException)
        {
            // Bans are rethrown unchanged and never served from cache.
            throw;
        }
        catch (Exception ex)
        {
            // Messages mentioning expiry, renewal or top-up are rethrown, so an account problem is
            // not hidden behind stale config.
            if (ex.Message.Contains("过期") || ex.Message.Contains("续费") || ex.Message.Contains("充值"))
                throw;

            // Memory is used only when not forced and still fresh, e.g. fetched 4 minutes ago it
            // is returned, at 11 minutes the disk is tried.
            if (!forceRefresh && _cachedConfig != null &&
                DateTime.UtcNow - _lastConfigFetch < CacheInterval)
                return _cachedConfig;

            // The per-uid file comes first, then the shared file; with no Uid both are the same
            // path. Disk copies are used regardless of age, and _lastConfigFetch is left alone, so
            // GetConfigAsync tries the network again next time.
            if (File.Exists(GetConfigCachePath()))
            {
                try
                {
                    var encrypted = File.ReadAllText(GetConfigCachePath());
                    var json = DpapiHelper.Decrypt(encrypted);
                    _cachedConfig = ParseConfig(json);
                    _cachedConfigUid = Uid;
                    return _cachedConfig;
                }
                catch { }
            }

            if (File.Exists(_configCachePath))
            {
                try
                {
                    var encrypted = File.ReadAllText(_configCachePath);
                    var json = DpapiHelper.Decrypt(encrypted);
                    _cachedConfig = ParseConfig(json);
                    _cachedConfigUid = Uid;
                    return _cachedConfig;
                }
                catch { }
            }

            // Reached only when network, memory and both files all fail.
            throw new Exception("无法获取配置，请检查网络连接");
        }
    }

    /// <summary>
    /// Switching account invalidates both the memory and disk caches before the freshness check.
    /// </summary>
    public async Task<RemoteConfig> GetConfigAsync()
    {
        // UID 变化说明账号已切换，缓存作废
        if (_cachedConfig != null && _cachedConfigUid != Uid)
        {
            ClearConfigCache();
        }

        // Within the window no network call is made; otherwise FetchConfigAsync runs without
        // force, so its memory fallback may still apply.
        if (_cachedConfig != null && DateTime.UtcNow - _lastConfigFetch < CacheInterval)
        {
            return _cachedConfig;
        }
        return await FetchConfigAsync();
    }

    /// <summary>
    /// 清除配置缓存
    /// </summary>
    public void ClearConfigCache()
    {
        try
        {
            _cachedConfig = null;
            _lastConfigFetch = DateTime.MinValue;
            _cachedConfigUid = null;
            // Deletes the cache files of every uid, not only the current one.
            foreach (var cachePath in Directory.GetFiles(_dataDir, "config_cache*.json"))
                File.Delete(cachePath);
            // A config.json in the data directory is removed as well.
            var oldPath = Path.Combine(_dataDir, "config.json");
            if (File.Exists(oldPath)) File.Delete(oldPath);
        }
        catch (Exception) { }
    }

    public async Task<(bool Disconnect, string Reason)> CheckDisconnectSignalAsync()
    {
        // With no uid there is nothing to ask about, so no request is made; API errors propagate
        // otherwise.
        if (Uid == null) return (false, "");
        var response = await _api.CheckDisconnectSignalAsync(Uid);
        return (response.Disconnect, response.Reason);
    }

    // === V2 用户认证 ===

    public async Task<EmailCodeResponse> RequestRegisterEmailCodeAsync(string email, string? captchaId = null, string? captchaCode = null)
    {
        // V2 calls follow one pattern: LastError is cleared first, and on exception the message is
        // stored and a failure result returned instead of throwing.
        LastError = null;
        try
        {
            return await _api.RequestRegisterEmailCodeAsync(email, captchaId, captchaCode);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return new EmailCodeResponse(false, ex.Message);
        }
    }

    public async Task<bool> RegisterAccountAsync(string username, string password, string email, string emailCode, string? captchaId = null, string? captchaCode = null)
    {
        LastError = null;
        try
        {
            // A fresh install has no device identity yet; it is created here, as for Google sign-in.
            EnsureDeviceIdentity();
            // The account password goes only to the server; _password keeps the device password,
            // and Username is saved so IsAccountUser becomes true.
            var response = await _api.RegisterAccountAsync(username, password, email, emailCode, _deviceId, null, captchaId, captchaCode);
            Uid = response.Uid;
            ExpireAt = response.ExpireAt;
            Username = username;
            if (!string.IsNullOrEmpty(response.Token))
                Token = response.Token;
            if (!string.IsNullOrEmpty(response.DeviceToken))
                _deviceToken = response.DeviceToken;
            SaveUser();
            // Only the device id is mirrored here; the registry password is written by device
            // registration and startup.
            WriteRegistryValue(RegistryDeviceIdName, _deviceId!);
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    public async Task<bool> LoginAccountAsync(string username, string password, string? captchaId = null, string? captchaCode = null)
    {
        LastError = null;
        // Cleared for consistency with Google login, though the catch here sets only LastError.
        LastErrorCode = null;
        try
        {
            // A fresh install has no device identity yet; it is created here, as for Google sign-in.
            EnsureDeviceIdentity();
            var response = await _api.LoginAccountAsync(username, password, _deviceId, null, captchaId, captchaCode);
            Uid = response.Uid;
            ExpireAt = response.ExpireAt;
            Username = username;
            if (!string.IsNullOrEmpty(response.Token))
                Token = response.Token;
            if (!string.IsNullOrEmpty(response.DeviceToken))
                _deviceToken = response.DeviceToken;
            SaveUser();
            WriteRegistryValue(RegistryDeviceIdName, _deviceId!);

            // 上报登录成功
            ErrorReporter.SetUserId(Uid);
            ErrorReporter.Log($"用户登录成功: uid={Uid}", ReportLevel.Info);
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // The failure is reported, tagged with its reason, and recorded as an exception before
            // false is returned.
            ErrorReporter.ReportApiFailure("/api/user/account-login", ex.Message, -1);
            ErrorReporter.SetCustomKey("login_failure_reason", ex.Message);
            ErrorReporter.RecordException(ex, "登录失败");
            return false;
        }
    }

    public async Task<PasswordResetResponse> RequestPasswordResetAsync(string username, string? captchaId = null, string? captchaCode = null)
    {
        LastError = null;
        try
        {
            return await _api.RequestPasswordResetAsync(username, captchaId, captchaCode);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return new PasswordResetResponse(false, ex.Message);
        }
    }

    public async Task<bool> ForgotPasswordAsync(string username, string resetCode, string newPassword, string? captchaId = null, string? captchaCode = null)
    {
        LastError = null;
        try
        {
            return await _api.ForgotPasswordAsync(username, resetCode, newPassword, captchaId, captchaCode);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    public async Task<bool> ChangePasswordAsync(string oldPassword, string newPassword)
    {
        try
        {
            // Unlike the other V2 calls, LastError is not touched; every exception simply yields
            // false.
            return await _api.ChangePasswordAsync(oldPassword, newPassword);
        }
        catch (Exception) { return false; }
    }

    public async Task<UnbindDeviceResponse> UnbindDeviceAsync()
    {
        // Unbinding targets this device, so without an id it fails before any request.
        if (string.IsNullOrEmpty(_deviceId))
            throw new InvalidOperationException("设备ID不可用，无法解绑");
        return await _api.UnbindDeviceAsync(_deviceId);
    }

    public async Task<UnbindStatusResponse> GetUnbindStatusAsync()
    {
        return await _api.GetUnbindStatusAsync();
    }

    // === Google 登录 ===

    /// <summary>
    /// Google Sign-In 登录。
    /// 先调用服务器 API 用 id_token 登录，然后保存状态。
    /// </summary>
    public async Task<bool> LoginWithGoogleAsync(string idToken, string nonce)
    {
        LastError = null;
        LastErrorCode = null;
        try
        {
            EnsureDeviceIdentity();

            var response = await _api.GoogleLoginAsync(idToken, nonce, _deviceId, null);
            Uid = response.Uid;
            ExpireAt = response.ExpireAt;
            // Uses the masked email when non-empty, otherwise a fixed label, so a Google session
            // always has a Username and counts as an account user.
            Username = response.Google?.EmailMasked is { Length: > 0 } ? response.Google.EmailMasked : "Google 用户";
            if (!string.IsNullOrEmpty(response.Token))
                Token = response.Token;
            if (!string.IsNullOrEmpty(response.DeviceToken))
                _deviceToken = response.DeviceToken;
            SaveUser();
            WriteRegistryValue(RegistryDeviceIdName, _deviceId!);

            ErrorReporter.SetUserId(Uid);
            ErrorReporter.Log($"Google 登录成功: uid={Uid}, is_new_user={response.IsNewUser}", ReportLevel.Info);
            return true;
        }
        catch (ApiBusinessException ex)
        {
            LastError = ex.Message;
            LastErrorCode = ex.Code;
            ErrorReporter.ReportApiFailure("/api/user/google-login", ex.Code ?? ex.Message, -1);
            return false;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            ErrorReporter.ReportApiFailure("/api/user/google-login", ex.Message, -1);
            return false;
        }
    }

    /// <summary>获取当前用户绑定的 Google 账号状态</summary>
    public Task<GoogleStatusResponse> GetGoogleStatusAsync() => _api.GoogleStatusAsync();

    /// <summary>绑定 Google 账号到当前已登录用户</summary>
    public Task<GoogleBindResponse> BindGoogleAsync(string idToken, string? password = null)
        => _api.GoogleBindAsync(idToken, password);

    /// <summary>解绑当前用户的 Google 账号</summary>
    public Task<GoogleBindResponse> UnbindGoogleAsync(string? password = null)
        => _api.GoogleUnbindAsync(password);

    public void Logout()
    {
        try
        {
            // Only session state is cleared; _deviceId, _password and the registry entries remain,
            // so the next EnsureRegisteredAsync re-registers the same device identity.
            Uid = null;
            ExpireAt = 0;
            Token = null;
            Username = null;
            _deviceToken = null;
            _cachedConfig = null;
            _lastConfigFetch = DateTime.MinValue;
            _cachedConfigUid = null;
            // Without user.json a restart recovers the device identity from the registry.
            if (File.Exists(_userFilePath))
                File.Delete(_userFilePath);
            foreach (var cachePath in Directory.GetFiles(_dataDir, "config_cache*.json"))
                File.Delete(cachePath);
            ErrorReporter.ClearUserId();
        }
        catch (Exception) { }
    }

    // --- Config parsing ---

    private static RemoteConfig ParseConfig(string json)
    {
        // Missing values get defaults: strings "", version "1.0", spiderX "/", ids and ports 0,
        // bandwidth 100. A present value of the wrong kind, e.g. port as a string, throws, which
        // FetchConfigAsync's catch handles.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var config = new RemoteConfig
        {
            Version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "1.0" : "1.0"
        };

        if (root.TryGetProperty("app", out var app))
        {
            config.App = new AppUpdateInfo
            {
                LatestVersion = app.TryGetProperty("latestVersion", out var lv) ? lv.GetString() ?? "" : "",
                DownloadUrl = app.TryGetProperty("downloadUrl", out var du) ? du.GetString() ?? "" : "",
                ForceUpdate = app.TryGetProperty("forceUpdate", out var fu) && fu.GetBoolean(),
                UpdateMessage = app.TryGetProperty("updateMessage", out var um) ? um.GetString() ?? "" : "",
                Sha256Hash = app.TryGetProperty("sha256Hash", out var sh) ? sh.GetString() ?? "" : ""
            };
        }

        if (root.TryGetProperty("servers", out var servers))
        {
            // servers and notifications must be arrays or EnumerateArray throws; entries keep
            // their JSON order.
            foreach (var srv in servers.EnumerateArray())
            {
                config.Servers.Add(new ServerConfig
                {
                    Id = srv.TryGetProperty("id", out var id) ? id.GetInt32() : 0,
                    Name = srv.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    Country = srv.TryGetProperty("country", out var c) ? c.GetString() ?? "" : "",
                    Address = srv.TryGetProperty("address", out var addr) ? addr.GetString() ?? "" : "",
                    Port = srv.TryGetProperty("port", out var p) ? p.GetInt32() : 0,
                    Protocol = srv.TryGetProperty("protocol", out var proto) ? proto.GetString() ?? "" : "",
                    Uuid = srv.TryGetProperty("uuid", out var uuid) ? uuid.GetString() ?? "" : "",
                    Flow = srv.TryGetProperty("flow", out var flow) ? flow.GetString() ?? "" : "",
                    Encryption = srv.TryGetProperty("encryption", out var enc) ? enc.GetString() ?? "" : "",
                    Network = srv.TryGetProperty("network", out var net) ? net.GetString() ?? "" : "",
                    Security = srv.TryGetProperty("security", out var sec) ? sec.GetString() ?? "" : "",
                    PublicKey = srv.TryGetProperty("publicKey", out var pk) ? pk.GetString() ?? "" : "",
                    Fingerprint = srv.TryGetProperty("fingerprint", out var fp) ? fp.GetString() ?? "" : "",
                    ServerName = srv.TryGetProperty("serverName", out var sn) ? sn.GetString() ?? "" : "",
                    ShortId = srv.TryGetProperty("shortId", out var si) ? si.GetString() ?? "" : "",
                    SpiderX = srv.TryGetProperty("spiderX", out var sx) ? sx.GetString() ?? "/" : "/",
                    IsRecommend = srv.TryGetProperty("isRecommend", out var ir) && ir.GetBoolean(),
                    // Hysteria 2
                    Password = srv.TryGetProperty("password", out var pw) ? pw.GetString() ?? "" : "",
                    UpMbps = srv.TryGetProperty("upMbps", out var up) ? up.GetInt32() : 100,
                    DownMbps = srv.TryGetProperty("downMbps", out var down) ? down.GetInt32() : 100,
                    ObfsType = srv.TryGetProperty("obfsType", out var ot) ? ot.GetString() ?? "" : "",
                    ObfsPassword = srv.TryGetProperty("obfsPassword", out var op) ? op.GetString() ?? "" : ""
                });
            }
        }

        if (root.TryGetProperty("notifications", out var notifs))
        {
            foreach (var notif in notifs.EnumerateArray())
            {
                config.Notifications.Add(new NotificationItem
                {
                    Id = notif.TryGetProperty("id", out var nid) ? nid.GetInt32() : 0,
                    Title = notif.TryGetProperty("title", out var nt) ? nt.GetString() ?? "" : "",
                    Content = notif.TryGetProperty("content", out var nc) ? nc.GetString() ?? "" : "",
                    Type = notif.TryGetProperty("type", out var ntp) ? ntp.GetString() ?? "" : "",
                    Priority = notif.TryGetProperty("priority", out var np) ? np.GetInt32() : 0
                });
            }
        }

        return config;
    }

    // === 注册表辅助 ===
    private const string RegistryKeyPath = @"SOFTWARE\ElsaVo";
    private const string RegistryDeviceIdName = "DeviceId";
    private const string RegistryPasswordName = "Password";

    /// <summary>
    /// Only the password is stored encrypted, so only it is decrypted. A missing key or value
    /// yields null or empty, and any exception, including a failed decrypt, yields null.
    /// </summary>
    private static string? ReadRegistryValue(string name)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
            var raw = key?.GetValue(name) as string;
            if (string.IsNullOrEmpty(raw)) return raw;
            if (name == RegistryPasswordName)
                return DpapiHelper.Decrypt(raw);
            return raw;
        }
        catch { return null; }
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it. An empty password is stored as-is rather than
    /// encrypted. Failures, such as platforms without a registry, are ignored.
    /// </summary>
    private static void WriteRegistryValue(string name, string value)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            var encrypted = name == RegistryPasswordName && !string.IsNullOrEmpty(value)
                ? DpapiHelper.Encrypt(value)
                : value;
            key?.SetValue(name, encrypted, Microsoft.Win32.RegistryValueKind.String);
        }
        catch { }
    }
}
