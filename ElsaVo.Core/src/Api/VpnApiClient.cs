/*
 * Wraps the backend's HTTP API for the desktop client. Each public method serializes a request
 * record through the source-generated AppJsonContext, sends it through DoRequestAsync, and turns
 * the JSON reply into a model record or an exception. DoRequestAsync retries DoRequestOnceAsync,
 * which signs every attempt with an HMAC over timestamp, method, path and body hash, adds the
 * Bearer Token when one is set, and sorts each reply into a CDN block, ban, auth failure, business
 * error or body to parse. Ban detection and status parsing accept several field spellings and an
 * optional data wrapper. Logger and SessionExpired are static, so all instances share them, while
 * Token belongs to one instance and is read on each attempt.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ElsaVo.Core.Crypto;
using ElsaVo.Core.Interfaces;
using ElsaVo.Core.Diagnostics;
using ElsaVo.Core.Models;
using ElsaVo.Core.Serialization;

namespace ElsaVo.Core.Api;

/// <summary>
/// API client for ElsaVo backend.
/// Implements: HMAC signing, retry with backoff, session-expired event.
/// </summary>
public class VpnApiClient : IVpnApiClient
{
    /// <summary>
    /// The class never disposes this client, so its lifetime belongs to the caller;
    /// CreateHttpClient builds one with cookies off and a 30 second timeout per attempt.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Used only as the HMAC key in DoRequestOnceAsync; only the resulting X-Sign value goes on the
    /// wire.
    /// </summary>
    private readonly string _appSecret;
    /// <summary>
    /// Kept without a trailing slash, so the fixed "/api/..." paths appended by each method give a
    /// single slash even when the base was passed ending in '/'.
    /// </summary>
    private readonly string _baseUrl;

    /// <summary>Optional logger callback for diagnostics (set by host app).</summary>
    public static Action<string>? Logger { get; set; }

    /// <summary>Raised when API returns 401 because credentials/session became unavailable.</summary>
    public static event Action? SessionExpired;

    /// <summary>
    /// Catches what a handler throws, so a failing subscriber cannot replace the AuthException that
    /// follows; in a multicast event, a throwing handler still stops the handlers after it.
    /// </summary>
    private static void RaiseSessionExpired()
    {
        try { SessionExpired?.Invoke(); } catch (Exception ex) { Log($"RaiseSessionExpired error: {ex.Message}"); }
    }

    /// <summary>
    /// Does nothing until the host sets Logger; retry, diagnostic and parse messages all go through
    /// here.
    /// </summary>
    private static void Log(string msg) => Logger?.Invoke(msg);

    /// <summary>
    /// No argument checks: a null baseUrl throws at TrimEnd, and a null httpClient only fails at
    /// the first SendAsync.
    /// </summary>
    public VpnApiClient(HttpClient httpClient, string baseUrl, string appSecret)
    {
        _http = httpClient;
        _baseUrl = baseUrl.TrimEnd('/');
        _appSecret = appSecret;
    }

    /// <summary>
    /// Creates an HttpClient with UserAgent.
    /// Named Desktop (ElsaVo-Desktop) to distinguish from Android clients.
    /// </summary>
    public static HttpClient CreateHttpClient()
    {
        // With UseCookies off, Set-Cookie replies are neither stored nor sent back, so the session
        // travels only as the Bearer Token header.
        var handler = new HttpClientHandler { UseCookies = false };
        // The Timeout applies to each attempt: a GET that times out every time can take 5 × 30 s
        // plus 10 s of backoff, about 160 s, before DoRequestAsync gives up.
        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        // Default header for every request from this client; DoRequestOnceAsync also adds its own
        // User-Agent value to each request.
        client.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue("ElsaVo-Desktop", "4.3.1"));
        return client;
    }

    // ==================== Token ====================

    /// <summary>Session token for user binding (Bearer auth). Set after login/register.</summary>
    public string? Token { get; set; }

    /// <summary>
    /// Detect CDN/WAF HTML pages returned with HTTP 200 headers.
    /// Desktop clients must classify these before treating them as API JSON or session data.
    /// </summary>
    private static bool LooksLikeHtml(string? responseBody)
    {
        // Null, empty or whitespace bodies never count as HTML, so an empty 200 reply is passed on
        // as it is.
        if (string.IsNullOrWhiteSpace(responseBody)) return false;

        // Leading whitespace is skipped and at most 256 chars are copied; tags only match at the
        // very start, so "  <html>" counts but JSON text followed by "<html" does not.
        var span = responseBody.AsSpan().TrimStart();
        var len = Math.Min(256, span.Length);
        var prefix = span.Slice(0, len).ToString();
        return prefix.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
            || prefix.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
            || prefix.StartsWith("<head", StringComparison.OrdinalIgnoreCase)
            || prefix.StartsWith("<body", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cloudflare under_attack mode may return HTTP 200 with a JavaScript challenge page.
    /// Treat those responses as network infrastructure blocks, not account or API failures.
    /// </summary>
    private static bool IsCdnChallenge(HttpResponseMessage response, string? responseBody)
    {
        // The header check needs no body, so a challenge with an empty or non-HTML body is still
        // caught when the header value contains "challenge".
        if (response.Headers.TryGetValues("Cf-Mitigated", out var mitigatedValues))
        {
            if (mitigatedValues.Any(v => v.Contains("challenge", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        // Without the header, only an HTML-looking body is searched, so a JSON reply that happens
        // to mention one of these markers is not read as a challenge.
        if (!LooksLikeHtml(responseBody)) return false;

        // Only the first 2048 chars are searched; a marker that appears later in a long page is
        // not seen.
        var body = responseBody!.Length > 2048 ? responseBody.Substring(0, 2048) : responseBody;
        return body.Contains("cf_chl_opt", StringComparison.OrdinalIgnoreCase)
            || body.Contains("/cdn-cgi/challenge-platform", StringComparison.OrdinalIgnoreCase)
            || body.Contains("Just a moment", StringComparison.OrdinalIgnoreCase)
            || body.Contains("cf-challenge", StringComparison.OrdinalIgnoreCase);
    }

    // ==================== Core HTTP with HMAC & Retry ====================

    private async Task<string> DoRequestAsync(string url, string method, byte[]? body = null, bool suppressSessionExpired = false)
    {
        // Holds the failure from the latest attempt; the caller receives it after all five
        // attempts fail.
        Exception? lastEx = null;
        
        // Up to 5 attempts with linear backoff of 1s, 2s, 3s and 4s, so a request that keeps
        // failing waits 10 seconds in total before the last error is thrown. Auth, ban, CDN-block
        // and business exceptions end the loop at once, and so does any failure of a POST that may
        // have reached the server: only one that could not connect is sent again.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            // Each attempt calls DoRequestOnceAsync again, so a fresh timestamp and signature are
            // built every time and the current Token is reread.
            try
            {
                // Catch order matters. Typed exceptions come first. Next, any message containing
                // "400", "404", "405" or either fixed Chinese failure phrase ends the loop. For a
                // POST, a timeout's TaskCanceledException, or the HTML-page Exception from
                // DoRequestOnceAsync, carries no connection-level HttpRequestException, so it is
                // rethrown at once; a GET retries both.
                return await DoRequestOnceAsync(url, method, body, suppressSessionExpired);
            }
            catch (AuthException) { throw; } // Don't retry auth errors (401/403)
            catch (BanException) { throw; }
            catch (NetworkBlockedException) { throw; }
            catch (ApiBusinessException) { throw; }
            catch (Exception ex) when (
                ex.Message.Contains("400") ||
                ex.Message.Contains("404") ||
                ex.Message.Contains("405") ||
                ex.Message.Contains("客户端错误") ||
                ex.Message.Contains("请求失败")) { throw; } // 4xx cannot be fixed by retry
            catch (Exception ex) when (!method.Equals("GET", StringComparison.OrdinalIgnoreCase)
                && ex.InnerException is not HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError }) { throw; }
            catch (HttpRequestException ex)
            {
                lastEx = ex;
                Log($"DoRequest attempt {attempt + 1}/5 failed: {ex.Message}");
                if (attempt < 4) await Task.Delay(1000 * (attempt + 1));
            }
            catch (Exception ex)
            {
                // Reached by each retryable failure, including a connection error wrapped by
                // DoRequestOnceAsync. The delay is 1000 × (attempt + 1) ms, so attempt index 2
                // waits 3 s; no wait follows the fifth attempt.
                lastEx = ex;
                Log($"DoRequest attempt {attempt + 1}/5 failed: {ex.Message}");
                if (attempt < 4) await Task.Delay(1000 * (attempt + 1));
            }
        }

        // Only reached after five failed attempts, so lastEx has been set by then.
        throw lastEx!;
    }

    private async Task<string> DoRequestOnceAsync(string url, string method, byte[]? body = null, bool suppressSessionExpired = false)
    {
        // A malformed or relative url throws here, outside the try below, so it is not wrapped as
        // a network failure.
        var uri = new Uri(url);
        // AbsolutePath leaves out the query string, so for disconnect-signal?uid=... only the path
        // is signed and the uid value is not covered by X-Sign.
        var path = uri.AbsolutePath;
        // A GET or a body-less call signs the SHA-256 hex of zero bytes.
        var payload = body ?? Array.Empty<byte>();

        // Unix time in milliseconds as a decimal string; it is sent as X-Timestamp and is also the
        // first part of the signed text.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        var bodyHash = HmacSigner.Sha256Hex(payload);
        // Plain concatenation with no separators, e.g. <timestamp> + "POST" + "/api/user/activate"
        // + <hex hash>. The method is signed exactly as the caller passed it, which is why callers
        // use upper-case "GET" and "POST".
        var signData = timestamp + method + path + bodyHash;
        var sign = HmacSigner.Sign(_appSecret, signData);

        // Any method other than GET, however it is spelled, is sent as POST.
        var httpMethod = method.Equals("GET", StringComparison.OrdinalIgnoreCase) ? HttpMethod.Get : HttpMethod.Post;
        var request = new HttpRequestMessage(httpMethod, url);

        request.Headers.Add("Accept", "application/json");
        request.Headers.Add("X-Timestamp", timestamp);
        request.Headers.Add("X-Sign", sign);
        request.Headers.Add("User-Agent", "ElsaVo/1.0");
        if (!string.IsNullOrEmpty(Token))
        {
            // Added only when Token is set, so login and register calls made before a session
            // exists go out without it.
            request.Headers.Add("Authorization", "Bearer " + Token);
        }
        
        if (httpMethod == HttpMethod.Get)
        {
            // Asks caches and proxies not to answer status or config GETs from a stored copy.
            request.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
        }

        if (httpMethod == HttpMethod.Post)
        {
            // An empty POST payload is sent as "{}", while the signature above still hashes the
            // empty payload.
            request.Content = new StringContent(
                payload.Length > 0 ? Encoding.UTF8.GetString(payload) : "{}",
                Encoding.UTF8,
                "application/json");
        }

        try
        {
            // SendAsync does not check the status: every HTTP status arrives as a response and is
            // sorted below in this order: CDN challenge, other non-success, 401/403, HTML, plain
            // body.
            var response = await _http.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();

            // 200 OK but body is not JSON? Usually means redirect/captive portal or proxy intercept.
            var trimmedBody = responseBody.TrimStart();
            // Only logs a 100-char sample of a 2xx body that starts with neither '{' nor '[';
            // nothing is thrown here, and an empty body is not logged.
            if (response.IsSuccessStatusCode && trimmedBody.Length > 0 && trimmedBody[0] != '{' && trimmedBody[0] != '[')
            {
                var diagCt = response.Content.Headers.ContentType?.ToString() ?? "-";
                var diagBody = responseBody.Length > 100 ? responseBody.Substring(0, 100) : responseBody;
                Log($"[DIAG] 非JSON成功响应: HTTP {(int)response.StatusCode} {request.Method} {request.RequestUri} ver={response.Version} ct={diagCt} enc={response.Content.Headers.ContentEncoding} body=[{diagBody}]");
            }

            // Check CDN/WAF challenge before API parsing. This may arrive as 403/503 or 200.
            if (IsCdnChallenge(response, responseBody))
            {
                // Checked before the status code, so a challenge served as 403 becomes
                // NetworkBlockedException rather than an auth failure, and the retry loop never
                // retries it.
                Log($"请求被 CDN/WAF 拦截: {request.Method} {request.RequestUri} HTTP {(int)response.StatusCode}");
                throw new NetworkBlockedException($"网络被安全网关拦截，请切换网络后重试 (HTTP {(int)response.StatusCode})");
            }

            // 401 and 403 leave the switch and go to the auth block below; every other non-2xx
            // status becomes an ApiBusinessException inside it.
            if (!response.IsSuccessStatusCode)
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                    case HttpStatusCode.Forbidden:
                        break;
                    default:
                        // Business error from API (400, 404, 405, etc.) — pass to caller with friendly message
                        if (LooksLikeHtml(responseBody))
                            throw new ApiBusinessException((int)response.StatusCode,
                                $"服务器返回异常内容 (HTTP {(int)response.StatusCode})");
                        // Try to extract {code, error/message} from JSON body for UI
                        var bizMessage = $"请求失败 (HTTP {(int)response.StatusCode})";
                        // The body's code is passed on only when it is a JSON string; a numeric
                        // code is dropped.
                        string? bizCode = null;
                        // A body that is not JSON or has a non-object root throws inside this try
                        // and keeps the default, e.g. "请求失败 (HTTP 404)" for a plain-text 404.
                        try
                        {
                            // When both are strings, error wins over message.
                            using var doc = JsonDocument.Parse(responseBody);
                            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                                bizMessage = e.GetString() ?? bizMessage;
                            else if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                                bizMessage = m.GetString() ?? bizMessage;
                            if (doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                                bizCode = c.GetString();
                        }
                        catch { }
                        throw new ApiBusinessException((int)response.StatusCode, bizMessage, bizCode);
                }
            }

            // Ban info is checked first, so a 401 or 403 whose body reports a ban throws
            // BanException and never raises SessionExpired.
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                if (TryExtractBanInfo(responseBody, out var banned, out var banReason, out var banMessage))
                {
                    throw new BanException(banMessage, banned, banReason);
                }

                // Raised before the message is chosen, so handlers run even though an
                // AuthException follows. Login and register calls pass suppressSessionExpired, so
                // a wrong-password 401 does not fire it.
                if (response.StatusCode == HttpStatusCode.Unauthorized && !suppressSessionExpired)
                {
                    RaiseSessionExpired();
                }

                // An HTML 401/403 body is not parsed; it maps to a fixed login-expired or
                // membership-expired message.
                if (LooksLikeHtml(responseBody))
                {
                    var msg = response.StatusCode == HttpStatusCode.Unauthorized ? "登录已过期" : "会员已过期";
                    throw new AuthException(msg);
                }

                // 403: trial/subscription expired — error message contains renewal prompt
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // A 403 uses its own message only when that message mentions expiry, renewal
                    // or top-up; any other 403 text falls through to the generic "认证失败".
                    var forbiddenError = TryExtractApiError(responseBody);
                    if (!string.IsNullOrEmpty(forbiddenError))
                    {
                        if (forbiddenError.Contains("过期") || forbiddenError.Contains("续费") || forbiddenError.Contains("充值"))
                        {
                            throw new AuthException(forbiddenError);
                        }
                    }
                }

                // 401: pass the API's error message on when present
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Any non-empty error or message string from a 401 is passed on as it is.
                    var error = TryExtractApiError(responseBody);
                    if (!string.IsNullOrEmpty(error))
                    {
                        throw new AuthException(error);
                    }
                }

                throw new AuthException("认证失败");
            }

            // HTML but not challenge (dev server, proxy error): try JSON extraction
            if (LooksLikeHtml(responseBody))
            {
                // Only 2xx HTML that is not a challenge gets here, since non-success statuses have
                // already thrown above.
                Log($"HTML response from {url}: status={response.StatusCode}, bodyLength={responseBody.Length}");
                // Takes the span from the first '{' to the last '}', e.g.
                // "<pre>{"uid":"a1"}</pre>" yields {"uid":"a1"}. The span is returned only if it
                // names uid, totalUsed or expireAt, without checking that it parses.
                var jsonStart = responseBody.IndexOf('{');
                var jsonEnd = responseBody.LastIndexOf('}');
                if (jsonStart >= 0 && jsonEnd > jsonStart)
                {
                    var candidate = responseBody.Substring(jsonStart, jsonEnd - jsonStart + 1);
                    if (candidate.Contains("\"uid\"") || candidate.Contains("\"totalUsed\"") || candidate.Contains("\"expireAt\""))
                    {
                        return candidate;
                    }
                }
                // A plain Exception, which the retry loop retries for a GET and rethrows at once
                // for a POST.
                throw new Exception($"服务器返回异常内容 (HTTP {(int)response.StatusCode})");
            }

            // Any other 2xx body, including an empty one, goes to the caller unparsed.
            return responseBody;
        }
        catch (HttpRequestException ex)
        {
            // The inner exception usually carries the socket or DNS cause. This wrapper is a plain
            // Exception, so the retry loop's general catch retries it; it keeps ex, whose error
            // kind tells the loop whether a POST got as far as the server.
            var detail = ex.InnerException?.Message ?? ex.Message;

            throw new Exception($"网络连接失败: {detail}", ex);
        }
    }

    /// <summary>Extract the API's error message from a JSON response body.</summary>
    private static string? TryExtractApiError(string responseBody)
    {
        // Used for 401/403 bodies. error is preferred over message; a non-JSON body, a non-object
        // root or non-string values give null.
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString();
            if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                return m.GetString();
        }
        catch { }
        return null;
    }

    // ==================== API Methods ====================

    public async Task<RegisterResponse> RegisterAsync(string deviceId, string password, string? deviceName = null, string? deviceToken = null)
    {
        var request = new RegisterRequest(deviceId, password, deviceName, deviceToken);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.RegisterRequest);
        var url = $"{_baseUrl}/api/user/register";

        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json), suppressSessionExpired: true);
        using var doc = JsonDocument.Parse(response);

        // Success is judged by a non-empty uid string, not by status: a 2xx reply without uid
        // throws with its error text or a fixed register-failed message.
        if (string.IsNullOrEmpty(doc.RootElement.TryGetProperty("uid", out var uidProp) ? uidProp.GetString() ?? "" : ""))
        {
            var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "注册失败" : "注册失败";
            throw new Exception(error);
        }

        // The reply is parsed twice, once as a document for the uid check and then into
        // RegisterResponse.
        return JsonSerializer.Deserialize<RegisterResponse>(response, AppJsonContext.Default.RegisterResponse)
            ?? throw new Exception("JSON 解析失败");
    }

    public async Task<ActivateResponse> ActivateAsync(string uid, string code)
    {
        var request = new ActivateRequest(uid, code);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.ActivateRequest);
        var url = $"{_baseUrl}/api/user/activate";

        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json));
        var result = JsonSerializer.Deserialize<ActivateResponse>(response, AppJsonContext.Default.ActivateResponse)
            ?? throw new Exception("JSON 解析失败");

        // Activation counts as failed unless ExpireAt is positive, even on a 2xx; a reply with
        // "expireAt":0 and "error":"bad code" throws "bad code".
        if (result.ExpireAt <= 0)
        {
            using var doc = JsonDocument.Parse(response);
            var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "激活失败" : "激活失败";
            throw new Exception(error);
        }

        return result;
    }

    /// <summary>Fetch encrypted config from backend.</summary>
    public async Task<ConfigResponse> GetEncryptedConfigAsync()
    {
        var url = $"{_baseUrl}/api/user/config";
        var response = await DoRequestAsync(url, "GET");

        // The raw-text check reads ban flags under several names, inside a data wrapper and as
        // strings; the typed Banned field is checked after it as a second gate.
        if (TryExtractBanInfo(response, out var bannedUntil, out var banReason, out var banMessage))
        {
            throw new BanException(banMessage, bannedUntil, banReason);
        }

        var config = JsonSerializer.Deserialize<ConfigResponse>(response, AppJsonContext.Default.ConfigResponse)
            ?? throw new Exception("JSON 解析失败");
        if (config.Banned) throw new BanException("账号被封禁", config.BannedUntil, config.BanReason);
        // A reply without Data is a failure even on 2xx; the server's Error text is used when
        // present.
        if (string.IsNullOrEmpty(config.Data)) throw new Exception(config.Error ?? "获取配置失败");
        return config;
    }

    public async Task<StatusResponse> GetStatusAsync(string uid)
    {
        var url = $"{_baseUrl}/api/user/status";
        // Passes false explicitly, so a 401 here raises SessionExpired.
        var response = await DoRequestAsync(url, "GET", suppressSessionExpired: false);

        return ParseStatusJson(response);
    }

    private static StatusResponse ParseStatusJson(string json)
    {
        // A ban reply cuts parsing short. The result carries an empty uid, zero counters and false
        // flags, except the slot ParseStatusFromJson fills with the ban flag; it also holds the
        // ban expiry and reason.
        if (TryExtractBanInfo(json, out var bannedUntil, out var banReason, out _))
        {
            return new StatusResponse("", 0, false, false, true, bannedUntil, banReason, 0, 0, 0, false, 0);
        }

        try
        {
            var partial = JsonSerializer.Deserialize<StatusResponse>(json, AppJsonContext.Default.StatusResponse);
            if (partial is not null)
            {
                Log($"Direct deserialize: uid={Mask(partial.Uid)}, expireAt={partial.ExpireAt}");
            }

            // The System.Text.Json source-generated context may ignore unknown
            // wrapper fields (for example `data` or `status`). Only return the
            // partial result when it contains real status values; otherwise try
            // wrapped/result aliases and finally the flat Android-compatible schema.
            if (partial is not null && (partial.TotalUsed > 0 || partial.TotalBytesLimit > 0 || partial.UploadBytes > 0))
            {
                // A flat reply with zero usage and no limit fails this test and goes on to the
                // data and by-name paths below.
                return partial;
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Common shapes: {uid, status:{...}}, {result:{...}}, or {data:{...}}.
            if (root.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Object)
            {
                // Any non-null result read from the data object is returned, even if its counters
                // are all zero.
                var direct = JsonSerializer.Deserialize<StatusResponse>(dataElement.GetRawText(), AppJsonContext.Default.StatusResponse);
                if (direct is not null) return direct;
            }

            // Reached when there is no data object; reads fields one by one by name.
            return ParseStatusFromJson(root);
        }
        catch (Exception)
        {
            // Any exception above, such as a type mismatch in the typed read, restarts with the
            // by-name reader; if json is not JSON at all, this Parse throws to the caller.
            using var doc = JsonDocument.Parse(json);
            return ParseStatusFromJson(doc.RootElement);
        }
    }

    private static StatusResponse ParseStatusFromJson(JsonElement root)
    {
        // Unwraps {data:{...}} once; fields beside data are then ignored.
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
        {
            root = data;
        }

        // Only JSON numbers count; a string such as "123", or a missing field, reads as 0.
        long GetLong(string name)
            => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0L;

        // Returns the first non-zero value in name order, so a 0 under an earlier alias does not
        // hide a value under a later one.
        long GetAnyLong(params string[] names)
        {
            foreach (var name in names)
            {
                var value = GetLong(name);
                if (value != 0) return value;
            }
            return 0L;
        }

        string GetStr(string name)
            => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        // Returns the first non-empty string in name order, or "" when none is set.
        string GetAnyStr(params string[] names)
        {
            foreach (var name in names)
            {
                var value = GetStr(name);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            return "";
        }

        // Only a literal true counts; the string "true" reads as false here, unlike in
        // TryExtractBanInfo.
        bool GetBool(string name)
            => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        bool GetAnyBool(params string[] names)
            => names.Any(GetBool);

        // Banned if any alias is true; the fourth constructor argument is its negation.
        var banned = GetAnyBool("banned", "isBanned", "is_banned");
        // The ban reason falls back to reason and then message, so ordinary message text can fill
        // it even when no ban field is set.
        return new StatusResponse(
            GetStr("uid"),
            GetLong("expireAt"),
            GetBool("expired"),
            !banned,
            banned,
            GetAnyLong("bannedUntil", "banned_until", "banUntil", "ban_until"),
            GetAnyStr("banReason", "ban_reason", "reason", "message"),
            GetLong("uploadBytes"),
            GetLong("downloadBytes"),
            GetLong("totalBytesLimit"),
            GetBool("trafficExceeded"),
            GetLong("totalUsed"));
    }

    private static bool TryExtractBanInfo(string json, out long bannedUntil, out string banReason, out string message)
    {
        // The outs are set before any return, so callers get 0, an empty reason and the default
        // ban message whenever false comes back.
        bannedUntil = 0;
        banReason = "";
        message = "账号已被封禁";

        // Blank and HTML bodies are never read as bans.
        if (string.IsNullOrWhiteSpace(json) || LooksLikeHtml(json)) return false;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // As in ParseStatusFromJson, fields inside a data object replace the top level.
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                root = data;
            }

            // Accepts JSON true, or a string that bool.TryParse reads as true, such as "True".
            bool GetBool(params string[] names)
            {
                foreach (var name in names)
                {
                    if (!root.TryGetProperty(name, out var v)) continue;
                    if (v.ValueKind == JsonValueKind.True) return true;
                    if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var parsed) && parsed) return true;
                }
                return false;
            }

            // Takes the first name holding an integer or numeric string; once one parses, later
            // aliases are not consulted, even if that value is 0.
            long GetLong(params string[] names)
            {
                foreach (var name in names)
                {
                    if (!root.TryGetProperty(name, out var v)) continue;
                    if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var parsed)) return parsed;
                    if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var stringParsed)) return stringParsed;
                }
                return 0;
            }

            // Returns the first non-blank string in name order.
            string GetString(params string[] names)
            {
                foreach (var name in names)
                {
                    if (!root.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) continue;
                    var value = v.GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
                return "";
            }

            // GetString yields only the first non-blank of code, error and message. So
            // {"code":"E1","message":"account banned"} tests only "E1" and does not match, while
            // {"error":"user banned"} matches. A true flag decides on its own.
            var banned = GetBool("banned", "isBanned", "is_banned")
                || GetString("code", "error", "message").Contains("ban", StringComparison.OrdinalIgnoreCase)
                || GetString("code", "error", "message").Contains("封禁", StringComparison.OrdinalIgnoreCase);
            if (!banned) return false;

            // Here the reason does not fall back to message, unlike in ParseStatusFromJson.
            bannedUntil = GetLong("bannedUntil", "banned_until", "banUntil", "ban_until");
            banReason = GetString("banReason", "ban_reason", "reason");
            var apiMessage = GetString("message", "error");
            // Prefers message over error, the reverse order of TryExtractApiError.
            message = string.IsNullOrWhiteSpace(apiMessage) ? "账号已被封禁" : apiMessage;
            return true;
        }
        catch
        {
            // Any parse or shape error means "not a ban", so the caller carries on with its normal
            // handling.
            return false;
        }
    }

    public async Task<DisconnectSignalResponse> CheckDisconnectSignalAsync(string uid)
    {
        // uid is inserted into the query as given, without Uri.EscapeDataString, and lies outside
        // the signed path.
        var url = $"{_baseUrl}/api/user/disconnect-signal?uid={uid}";
        var response = await DoRequestAsync(url, "GET");

        return JsonSerializer.Deserialize<DisconnectSignalResponse>(response, AppJsonContext.Default.DisconnectSignalResponse)
            ?? throw new Exception("JSON 解析失败");
    }

    // ==================== Account-based Registration & Login ====================

    /// <summary>Register with username + password + email code.</summary>
    public async Task<RegisterResponse> RegisterAccountAsync(
        string username, string password, string email, string emailCode,
        string? deviceId = null, string? deviceName = null,
        string? captchaId = null, string? captchaCode = null)
    {
        var request = new AccountRegisterRequest(username, password, email, emailCode, deviceId, deviceName, captchaId, captchaCode);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.AccountRegisterRequest);
        var url = $"{_baseUrl}/api/user/account-register";

        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json), suppressSessionExpired: true);
        using var doc = JsonDocument.Parse(response);

        // Same uid-based success rule as RegisterAsync.
        if (string.IsNullOrEmpty(doc.RootElement.TryGetProperty("uid", out var uidProp) ? uidProp.GetString() ?? "" : ""))
        {
            var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "注册失败" : "注册失败";
            throw new Exception(error);
        }

        return JsonSerializer.Deserialize<RegisterResponse>(response, AppJsonContext.Default.RegisterResponse)
            ?? throw new Exception("JSON 解析失败");
    }

    /// <summary>Request a verification code for account registration.</summary>
    public async Task<EmailCodeResponse> RequestRegisterEmailCodeAsync(string email, string? captchaId = null, string? captchaCode = null)
    {
        var request = new RegisterEmailCodeRequest(email, captchaId, captchaCode);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.RegisterEmailCodeRequest);
        var url = $"{_baseUrl}/api/user/account-register/email-code";
        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json), suppressSessionExpired: true);
        // A null result, from a reply of literally "null", becomes a failure record with a
        // send-failed message instead of an exception; non-2xx replies still throw inside
        // DoRequestAsync.
        return JsonSerializer.Deserialize<EmailCodeResponse>(response, AppJsonContext.Default.EmailCodeResponse)
            ?? new EmailCodeResponse(false, "验证码发送失败");
    }

    /// <summary>Login with username + password.</summary>
    public async Task<AccountLoginResponse> LoginAccountAsync(
        string username, string password,
        string? deviceId = null, string? deviceName = null,
        string? captchaId = null, string? captchaCode = null)
    {
        var request = new AccountLoginRequest(username, password, deviceId, deviceName, captchaId, captchaCode);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.AccountLoginRequest);
        var url = $"{_baseUrl}/api/user/account-login";

        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json), suppressSessionExpired: true);
        var result = JsonSerializer.Deserialize<AccountLoginResponse>(response, AppJsonContext.Default.AccountLoginResponse);
        // Success needs a deserialized result with a non-empty Uid; otherwise the error field, or
        // a fixed login-failed message, is thrown.
        if (result is null || string.IsNullOrEmpty(result.Uid))
        {
            using var doc = JsonDocument.Parse(response);
            var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "登录失败" : "登录失败";
            throw new Exception(error);
        }
        return result;
    }

    /// <summary>Request email reset code.</summary>
    public async Task<PasswordResetResponse> RequestPasswordResetAsync(string username, string? captchaId = null, string? captchaCode = null)
    {
        var request = new PasswordResetRequestDto(username, captchaId, captchaCode);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.PasswordResetRequestDto);
        var url = $"{_baseUrl}/api/user/forgot-password/request";
        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json), suppressSessionExpired: true);
        // As with the email code, a null result becomes a failure record rather than an exception.
        return JsonSerializer.Deserialize<PasswordResetResponse>(response, AppJsonContext.Default.PasswordResetResponse)
            ?? new PasswordResetResponse(false, "验证码发送失败");
    }

    /// <summary>Reset password via email code (requires verification).</summary>
    public async Task<bool> ForgotPasswordAsync(string username, string resetCode, string newPassword, string? captchaId = null, string? captchaCode = null)
    {
        var request = new ForgotPasswordRequest(username, resetCode, newPassword, captchaId, captchaCode);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.ForgotPasswordRequest);
        var url = $"{_baseUrl}/api/user/forgot-password";

        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json), suppressSessionExpired: true);
        using var doc = JsonDocument.Parse(response);
        // True only when success is the JSON literal true; a missing field or "success":"true"
        // gives false rather than an exception.
        return doc.RootElement.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
    }

    /// <summary>Fetch captcha from backend.</summary>
    public async Task<CaptchaResponse> GetCaptchaAsync()
    {
        try
        {
            var url = $"{_baseUrl}/api/captcha";
            var response = await DoRequestAsync(url, "GET");
            return JsonSerializer.Deserialize<CaptchaResponse>(response, AppJsonContext.Default.CaptchaResponse)
                ?? throw new Exception("JSON 解析失败");
        }
        catch (Exception ex)
        {
            // Every failure, bans and CDN blocks included, is reported with status -1 and its
            // message, then rethrown unchanged.
            ErrorReporter.ReportApiFailure("/api/captcha", ex.Message, -1);
            ErrorReporter.SetCustomKey("captcha_failure_reason", ex.Message);
            throw;
        }
    }

    /// <summary>Change password.</summary>
    public async Task<bool> ChangePasswordAsync(string oldPassword, string newPassword)
    {
        var request = new ChangePasswordRequest(oldPassword, newPassword);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.ChangePasswordRequest);
        var url = $"{_baseUrl}/api/user/set-password";

        // Unlike the login and register calls, a 401 here raises SessionExpired.
        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json), suppressSessionExpired: false);
        using var doc = JsonDocument.Parse(response);
        return doc.RootElement.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
    }

    /// <summary>Unbind current device from account.</summary>
    public async Task<UnbindDeviceResponse> UnbindDeviceAsync(string deviceId)
    {
        var request = new UnbindDeviceRequest(deviceId);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.UnbindDeviceRequest);
        var url = $"{_baseUrl}/api/user/unbind-device";

        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json));
        return JsonSerializer.Deserialize<UnbindDeviceResponse>(response, AppJsonContext.Default.UnbindDeviceResponse)
            ?? throw new Exception("JSON 解析失败");
    }

    /// <summary>Get the device unbind status.</summary>
    public async Task<UnbindStatusResponse> GetUnbindStatusAsync()
    {
        var url = $"{_baseUrl}/api/user/unbind-status";
        var response = await DoRequestAsync(url, "GET");
        return JsonSerializer.Deserialize<UnbindStatusResponse>(response, AppJsonContext.Default.UnbindStatusResponse)
            ?? throw new Exception("JSON 解析失败");
    }

    /// <summary>Google Sign-In: login or auto-register via backend.</summary>
    public async Task<GoogleLoginResponse> GoogleLoginAsync(string idToken, string nonce, string deviceId, string? deviceName = null)
    {
        // Sends the fixed platform "windows" and the entry assembly's version along with the token
        // and nonce.
        var request = new GoogleLoginRequest(idToken, nonce, deviceId, deviceName, "windows", AppVersion);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.GoogleLoginRequest);
        var url = $"{_baseUrl}/api/user/google-login";
        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json), suppressSessionExpired: true);
        using var doc = JsonDocument.Parse(response);
        // Same uid rule as the register calls, with a Google-specific fallback message.
        if (string.IsNullOrEmpty(doc.RootElement.TryGetProperty("uid", out var uidProp) ? uidProp.GetString() ?? "" : ""))
        {
            var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "Google 登录失败" : "Google 登录失败";
            throw new Exception(error);
        }
        return JsonSerializer.Deserialize<GoogleLoginResponse>(response, AppJsonContext.Default.GoogleLoginResponse)
            ?? throw new Exception("JSON 解析失败");
    }

    /// <summary>Bind a Google account to the current (authenticated) account.</summary>
    public async Task<GoogleBindResponse> GoogleBindAsync(string idToken, string? password = null)
    {
        var request = new GoogleBindRequest(idToken, password);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.GoogleBindRequest);
        var url = $"{_baseUrl}/api/user/google/bind";
        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json));
        // ParseGoogleBindResponse throws unless Success is true.
        return ParseGoogleBindResponse(response);
    }

    /// <summary>Unbind the currently bound Google account.</summary>
    public async Task<GoogleBindResponse> GoogleUnbindAsync(string? password = null)
    {
        var request = new GoogleUnbindRequest(password);
        var json = JsonSerializer.Serialize(request, AppJsonContext.Default.GoogleUnbindRequest);
        var url = $"{_baseUrl}/api/user/google/unbind";
        var response = await DoRequestAsync(url, "POST", Encoding.UTF8.GetBytes(json));
        return ParseGoogleBindResponse(response);
    }

    /// <summary>Check Google binding status for the authenticated account.</summary>
    public async Task<GoogleStatusResponse> GoogleStatusAsync()
    {
        var url = $"{_baseUrl}/api/user/google/status";
        var response = await DoRequestAsync(url, "GET");
        // A null result becomes an all-false, empty default instead of an exception.
        return JsonSerializer.Deserialize<GoogleStatusResponse>(response, AppJsonContext.Default.GoogleStatusResponse)
            ?? new GoogleStatusResponse(false, "", 0, false);
    }

    private static GoogleBindResponse ParseGoogleBindResponse(string json)
    {
        // A null result is turned into an unsuccessful record, so the same error path below
        // handles it.
        var result = JsonSerializer.Deserialize<GoogleBindResponse>(json, AppJsonContext.Default.GoogleBindResponse) ?? new GoogleBindResponse(false, false, null);
        if (!result.Success)
        {
            using var doc = JsonDocument.Parse(json);
            var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "操作失败" : "操作失败";
            throw new Exception(error);
        }
        return result;
    }

    /// <summary>Version of the entry assembly (falls back to a default if unavailable).</summary>
    private static string AppVersion
    {
        get
        {
            // Major.Minor.Build of the entry assembly; when there is no entry assembly, the fixed
            // fallback string is used.
            var ver = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            return ver is not null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "3.0.3";
        }
    }

    /// <summary>
    /// Binary steps of 1024: 1536 gives "1.5 KB" and 1073741824 gives "1.00 GB". KB and MB get one
    /// decimal and GB gets two, using the current culture's decimal separator; negative values all
    /// fall into the first branch.
    /// </summary>
    public static string FormatTraffic(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1073741824) return $"{bytes / 1048576.0:F1} MB";
        return $"{bytes / 1073741824.0:F2} GB";
    }

    /// <summary>
    /// Keeps the first two and last two chars, so "abcdef12" becomes "ab****12". One to four chars
    /// give "****", and null or empty gives "", so uids never reach the log in full.
    /// </summary>
    private static string Mask(string? s) =>
        string.IsNullOrEmpty(s) ? "" : s.Length > 4 ? s[..2] + "****" + s[^2..] : "****";
}
