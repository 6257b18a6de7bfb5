using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElsaVo.Core.Auth;

/// <summary>桌面端 Google ID Token 授权凭据。</summary>
public sealed record GoogleDesktopAuthResult(string IdToken, string Nonce);

public sealed class GoogleAuthException : Exception
{
    public GoogleAuthFailureKind Kind { get; }

    public GoogleAuthException(GoogleAuthFailureKind kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }
}

/// <summary>
/// 桌面端 Google ID Token 授权流程实现。
/// 流程：拉起系统浏览器进入授权页 → 授权完成后回调到本机回环端口 127.0.0.1 →
/// 在本机回环端口等待回调、校验 state 后，向 Google 令牌端点兑换 ID Token。
/// </summary>
public sealed class GoogleDesktopAuthService
{
    /// <summary>
    /// Static and settable, so changing either endpoint affects every later AuthorizeAsync call on
    /// any instance.
    /// </summary>
    public static string AuthorizationEndpoint { get; set; } = "https://accounts.google.com/o/oauth2/v2/auth";
    public static string TokenEndpoint { get; set; } = "https://oauth2.googleapis.com/token";
    private const string Scope = "openid email profile";
    /// <summary>
    /// 300 seconds is the 5 minutes quoted in the timeout message; keep the two in step.
    /// </summary>
    private const int CallbackTimeoutSeconds = 300;
    private const int MaxPortAttempts = 10;
    /// <summary>
    /// The dynamic/private port range. MaxPort is inclusive, which is why StartLoopbackListener
    /// passes MaxPort + 1 to Random.Next's exclusive upper bound.
    /// </summary>
    private const int MinPort = 49152;
    private const int MaxPort = 65535;

    /// <summary>可选的流程日志回调，用于排查授权流程。</summary>
    public static Action<string>? Logger { get; set; }

    public string ClientId { get; }
    public string? ClientSecret { get; }
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId);

    public GoogleDesktopAuthService(string clientId, string? clientSecret = null)
    {
        // A blank id is stored as null so IsConfigured reports false; AuthorizeAsync checks
        // IsConfigured before ClientId is used.
        ClientId = string.IsNullOrWhiteSpace(clientId) ? null! : clientId.Trim();
        ClientSecret = string.IsNullOrWhiteSpace(clientSecret) ? null : clientSecret.Trim();
    }

    public async Task<GoogleDesktopAuthResult> AuthorizeAsync()
    {
        if (!IsConfigured)
            throw new GoogleAuthException(GoogleAuthFailureKind.NotConfigured, "Google 登录未配置 Client ID");

        // 64 random bytes encode to 86 base64url characters, inside PKCE's 43–128 verifier length.
        var codeVerifier = RandomBase64Url(64);
        // S256 challenge: the 32-byte SHA-256 of the ASCII verifier, base64url-encoded to 43
        // characters.
        var codeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
        var state = RandomBase64Url(32);
        var nonce = RandomBase64Url(32);
        // The listener must already be running before the browser opens, or the redirect would
        // have nowhere to land.
        var (listener, port) = StartLoopbackListener();
        // Built once because the token exchange must send exactly the redirect_uri used in the
        // authorization request.
        var redirectUri = $"http://127.0.0.1:{port}/callback";
        try
        {
            OpenBrowser(AuthorizationEndpoint
                + "?client_id=" + Uri.EscapeDataString(ClientId)
                + "&response_type=code"
                + "&scope=" + Uri.EscapeDataString(Scope)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&prompt=select_account"
                + "&state=" + Uri.EscapeDataString(state)
                + "&nonce=" + Uri.EscapeDataString(nonce)
                + "&code_challenge=" + Uri.EscapeDataString(codeChallenge)
                + "&code_challenge_method=S256");

            var authCode = await WaitForCallbackAsync(listener, state).ConfigureAwait(false);
            var idToken = await ExchangeCodeForIdTokenAsync(authCode, codeVerifier, redirectUri).ConfigureAwait(false);
            return new GoogleDesktopAuthResult(idToken, nonce);
        }
        finally
        {
            // Close errors are swallowed so they cannot replace the returned token or the
            // exception already propagating.
            try { listener.Close(); } catch { }
        }
    }

    /// <summary>
    /// 启动本机回环监听，随机尝试端口。
    /// </summary>
    private static (HttpListener Listener, int Port) StartLoopbackListener()
    {
        // Up to 10 random ports are tried; a port already in use just moves on to the next
        // attempt, and the loop ends with PortExhausted.
        for (var attempt = 0; attempt < MaxPortAttempts; attempt++)
        {
            var port = Random.Shared.Next(MinPort, MaxPort + 1);
            var listener = new HttpListener();
            // Binds only the loopback address; HttpListener requires the trailing slash on a
            // prefix.
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
                return (listener, port);
            }
            catch (Exception ex)
            {
                Log($"Google auth: loopback port {port} unavailable, retrying ({ex.Message})");
                // The failed listener is closed before a new one is tried.
                try { listener.Close(); } catch { }
            }
        }

        throw new GoogleAuthException(
            GoogleAuthFailureKind.PortExhausted,
            "无法启动本地授权回调监听（端口被占用），请稍后重试");
    }

    private static async Task<string> WaitForCallbackAsync(HttpListener listener, string expectedState)
    {
        // Created once, outside the loop, so the 5-minute budget covers all incoming requests
        // together, including stray ones.
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(CallbackTimeoutSeconds));
        HttpListenerContext context;
        HttpListenerRequest request;
        while (true)
        {
            var contextTask = listener.GetContextAsync();
            if (await Task.WhenAny(contextTask, timeoutTask).ConfigureAwait(false) != contextTask)
            {
                // The abandoned GetContextAsync faults once the listener is closed in
                // AuthorizeAsync's finally. Observing it keeps that fault from becoming an
                // unobserved task exception.
                _ = contextTask.ContinueWith(
                    static t => t.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
                throw new GoogleAuthException(
                    GoogleAuthFailureKind.Timeout,
                    "授权超时：未在 5 分钟内完成 Google 登录。\n"
                    + "若您已关闭浏览器或未完成授权，请点击按钮重新授权。");
            }

            context = await contextTask.ConfigureAwait(false);
            request = context.Request;
            // Any other path, such as a browser's favicon request, gets a 404 and the loop waits
            // for the next request.
            if ((request.Url?.AbsolutePath ?? "").StartsWith("/callback", StringComparison.OrdinalIgnoreCase))
                break;

            try
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.Close();
            }
            catch { }
        }

        string? code = null, error = null, returnedState = null;
        var query = request.Url?.Query ?? "";
        // Each pair is split on its first '=' only, so values containing '=' survive. A key
        // without '=' gets an empty value, and for a repeated key the last occurrence wins.
        if (query.StartsWith("?")) query = query[1..];
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(parts[0]);
            var value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            switch (key)
            {
                case "code": code = value; break;
                case "error": error = value; break;
                case "state": returnedState = value; break;
            }
        }

        var stateOk = string.Equals(returnedState, expectedState, StringComparison.Ordinal);
        // The browser page is answered before any exception is thrown, so the user sees a result
        // even on failure. The success page needs both a matching state and no error.
        RespondHtml(context.Response, stateOk && string.IsNullOrEmpty(error));

        // error is checked before state, so an error redirect is reported as cancellation even
        // when the state also mismatches; every error value maps to UserCancelled.
        if (!string.IsNullOrEmpty(error))
        {
            var msg = error == "access_denied" ? "已取消 Google 授权" : $"Google 授权失败：{error}";
            throw new GoogleAuthException(GoogleAuthFailureKind.UserCancelled, msg);
        }
        if (!stateOk)
            throw new GoogleAuthException(
                GoogleAuthFailureKind.StateMismatch,
                "授权回调状态校验失败，为安全起见已中止本次登录，请重试");
        // A callback with a valid state but no code is also reported with the StateMismatch kind.
        if (string.IsNullOrEmpty(code))
            throw new GoogleAuthException(GoogleAuthFailureKind.StateMismatch, "授权回调缺少授权码，请重试");

        return code;
    }

    private static void RespondHtml(HttpListenerResponse response, bool success)
    {
        // Any failure while writing the page is swallowed, so it never changes the outcome decided
        // in WaitForCallbackAsync.
        try
        {
            var title = success ? "授权成功" : "授权未完成";
            var body = success
                ? "已完成 Google 授权，请返回云帆助手继续操作。"
                : "本次 Google 授权未完成，请返回云帆助手重新发起。";
            var html = "<html><head><meta charset=\"utf-8\"><title>" + title + "</title>"
                + "<style>body{font-family:'Microsoft YaHei','Segoe UI',sans-serif;background:#F3F6FB;"
                + "display:flex;align-items:center;justify-content:center;height:100vh;margin:0}"
                + "div{background:#fff;padding:40px 48px;border-radius:14px;box-shadow:0 4px 20px rgba(0,0,0,.08);"
                + "text-align:center;max-width:360px}h1{font-size:20px;color:#1D2939;margin:0 0 12px}"
                + "p{font-size:14px;color:#475467;margin:0;line-height:1.6}</style></head>"
                + "<body><div><h1>" + title + "</h1><p>" + body + "</p></div></body></html>";
            var buffer = Encoding.UTF8.GetBytes(html);
            response.ContentType = "text/html; charset=utf-8";
            // Length is the UTF-8 byte count, not the character count, because the Chinese text
            // takes several bytes per character.
            response.ContentLength64 = buffer.Length;
            response.StatusCode = success ? (int)HttpStatusCode.OK : (int)HttpStatusCode.BadRequest;
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.OutputStream.Close();
        }
        catch { }
    }

    private Dictionary<string, string> BuildTokenExchangeForm(string code, string redirectUri, string codeVerifier)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["client_id"] = ClientId,
            ["code_verifier"] = codeVerifier,
        };
        // client_secret is sent only when one was configured; otherwise the PKCE verifier alone
        // authenticates the exchange.
        if (!string.IsNullOrEmpty(ClientSecret))
            form["client_secret"] = ClientSecret;
        return form;
    }

    private async Task<string> ExchangeCodeForIdTokenAsync(string code, string codeVerifier, string redirectUri)
    {
        try
        {
            // Each call gets its own client with a 30-second timeout; a timeout throws and is
            // wrapped by the general catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var form = new FormUrlEncodedContent(BuildTokenExchangeForm(code, redirectUri, codeVerifier));
            using var response = await http.PostAsync(TokenEndpoint, form).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The body is parsed before the status is checked, so a non-JSON error response throws
            // here and is reported as a connection failure.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            if (!response.IsSuccessStatusCode)
            {
                string? googleError = null;
                // Message preference is error_description, then error, then the numeric status,
                // for example "400".
                if (root.TryGetProperty("error_description", out var desc) && desc.ValueKind == JsonValueKind.String)
                    googleError = desc.GetString();
                if (googleError == null && root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                    googleError = err.GetString();
                googleError ??= ((int)response.StatusCode).ToString();
                throw new GoogleAuthException(GoogleAuthFailureKind.TokenExchangeFailed, $"Google 授权码兑换失败：{googleError}");
            }

            if (root.TryGetProperty("id_token", out var tokenEl) && tokenEl.ValueKind == JsonValueKind.String)
                return tokenEl.GetString() ?? "";

            throw new GoogleAuthException(GoogleAuthFailureKind.TokenExchangeFailed, "Google 响应中缺少 ID Token");
        }
        catch (GoogleAuthException) { throw; }
        catch (Exception ex)
        {
            // GoogleAuthException from the checks above is rethrown unchanged; anything else is
            // wrapped as TokenExchangeFailed with the original kept as the inner exception.
            throw new GoogleAuthException(GoogleAuthFailureKind.TokenExchangeFailed, "连接 Google 授权服务失败，请检查网络后重试", ex);
        }
    }

    private static void OpenBrowser(string url)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser on .NET Core
            // and later.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            throw new GoogleAuthException(
                GoogleAuthFailureKind.BrowserLaunchFailed,
                "无法打开系统浏览器，请检查默认浏览器设置后重试",
                ex);
        }
    }

    private static string RandomBase64Url(int byteLength)
    {
        // Uses the cryptographic RNG because state, nonce and verifier must be unguessable.
        var bytes = RandomNumberGenerator.GetBytes(byteLength);
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static string Base64Url(byte[] bytes)
    {
        // Uses the URL-safe base64 alphabet from RFC 4648: the padding is stripped and '+' and '/'
        // are mapped to '-' and '_'.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Does nothing when no Logger is set.
    /// </summary>
    private static void Log(string msg) => Logger?.Invoke(msg);
}
