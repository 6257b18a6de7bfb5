#pragma warning disable 1591

namespace XamlGeneratedNamespace {
    
    
    /// <summary>
    /// GeneratedInternalTypeHelper
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.9.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    public sealed class GeneratedInternalTypeHelper : System.Windows.Markup.InternalTypeHelper {
        
        /// <summary>
        /// CreateInstance
        /// </summary>
        protected override object CreateInstance(global::System.Type type, global::System.Globalization.CultureInfo culture)
        {
            return global::System.Activator.CreateInstance(type, ((global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public) 
                            | (global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.CreateInstance)), null, null, culture);
        }
        
        /// <summary>
        /// GetPropertyValue
        /// </summary>
        protected override object GetPropertyValue(global::System.Reflection.PropertyInfo propertyInfo, object target, global::System.Globalization.CultureInfo culture)
        {
            return propertyInfo.GetValue(target, global::System.Reflection.BindingFlags.Default, null, null, culture);
        }
        
        /// <summary>
        /// SetPropertyValue
        /// </summary>
        protected override void SetPropertyValue(global::System.Reflection.PropertyInfo propertyInfo, object target, object value, global::System.Globalization.CultureInfo culture)
        {
            propertyInfo.SetValue(target, value, global::System.Reflection.BindingFlags.Default, null, null, culture);
        }
        
        /// <summary>
        /// CreateDelegate
        /// </summary>
        protected override global::System.Delegate CreateDelegate(global::System.Type delegateType, object target, string handler)
        {
            return ((global::System.Delegate)(target.GetType().InvokeMember("_CreateDelegate", (global::System.Reflection.BindingFlags.Instance | (global::System.Reflection.BindingFlags.InvokeMethod | global::System.Reflection.BindingFlags.NonPublic)), null, target, new object[] {
                            delegateType,
                            handler})));
        }
        
        /// <summary>
        /// AddEventHandler
        /// </summary>
        protected override void AddEventHandler(global::System.Reflection.EventInfo eventInfo, object target, global::System.Delegate handler)
        {
            eventInfo.AddEventHandler(target, handler);
        }
    }
}


namespace ElsaVo.App {
    
    using Microsoft.Extensions.DependencyInjection;
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
private bool _sessionExpiredHandling;
        
private const bool EnableLogging = true;
        
private const long MaxLogSizeBytes = 10 * 1024 * 1024;
        
        private bool _contentLoaded;

        /// <summary>Host（DI 容器）— 跨项目暴露给 MainWindow</summary>
        public static Microsoft.Extensions.Hosting.IHost Host { get; private set; } = null!;

        /// <summary>日志文件路径（%LOCALAPPDATA%\ElsaVo\app.log）</summary>
        public static string LogPath =>
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "ElsaVo", "app.log");

        private static readonly object LogLock = new();

        public static void Log(string msg)
        {
            // One writer at a time: the API client, auth and task handlers log from other threads.
            lock (LogLock)
            try
            {
                if (System.IO.File.Exists(LogPath) && new System.IO.FileInfo(LogPath).Length > MaxLogSizeBytes)
                {
                    // 日志超过上限，保留最近 1MB 后继续写入
                    var bytes = System.IO.File.ReadAllBytes(LogPath);
                    var dropped = bytes.Length - 1048576;
                    if (dropped > 0)
                    {
                        System.IO.File.WriteAllBytes(LogPath, bytes[dropped..]);
                        System.IO.File.AppendAllText(LogPath,
                            $"[{System.DateTime.Now:HH:mm:ss}] [LOG ROTATED]\n");
                    }
                }
                System.IO.File.AppendAllText(LogPath,
                    $"[{System.DateTime.Now:HH:mm:ss}] {msg}\n");
            }
            catch { }
        }

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);

            // 全局异常捕获：所有未处理异常都写入 app.log
            ElsaVo.Core.Api.VpnApiClient.Logger = msg => Log(msg);
            ElsaVo.Core.Auth.GoogleDesktopAuthService.Logger = msg => Log(msg);
            ElsaVo.Core.Diagnostics.ErrorReporter.Init(false);
            ElsaVo.Core.Api.VpnApiClient.SessionExpired += OnSessionExpired;
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var ex = args.ExceptionObject as System.Exception;
                Log($"[UNHANDLED] {ex?.Message}\n{ex?.StackTrace}");
                if (ex != null)
                    ElsaVo.Core.Diagnostics.ErrorReporter.RecordException(ex, "未处理异常");
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Log($"[UNOBSERVED] {args.Exception.Message}\n{args.Exception.StackTrace}");
                ElsaVo.Core.Diagnostics.ErrorReporter.RecordException(args.Exception, "未观察的任务异常");
                args.SetObserved();
            };
            DispatcherUnhandledException += (_, args) =>
            {
                Log($"[DISPATCHER] {args.Exception.Message}\n{args.Exception.StackTrace}");
                ElsaVo.Core.Diagnostics.ErrorReporter.RecordException(args.Exception, "UI线程异常");
                args.Handled = true; // 不崩溃，静默处理
            };
            // 启动时保存配置目录
            ExeDir = System.IO.Path.GetDirectoryName(System.Environment.ProcessPath)
                ?? AppDomain.CurrentDomain.BaseDirectory;

            // 先写启动日志（确保 WPF Release 模式下也能生成 app.log）
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogPath)!);
                System.IO.File.WriteAllText(LogPath,
                    $"[{System.DateTime.Now:HH:mm:ss}] App starting, ExeDir={ExeDir}\n");
            } catch {}

            // 加载设置
            AppTheme.Load();             // 从本地文件恢复主题设置
            AppNetworkMode.Load();
            LoadConfig();
            Log("Config loaded");
            ElsaVo.Core.Diagnostics.ErrorReporter.SetCustomKey("app_version", typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown");
            ElsaVo.Core.Diagnostics.ErrorReporter.SetCustomKey("api_base_url", ApiBaseUrl);

            // 构建 DI 容器
            Host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
                .ConfigureServices((_, services) =>
                {
                    services.AddSingleton<ElsaVo.Core.Interfaces.IVpnStateService, ElsaVo.Core.Vpn.VpnStateManager>();
                    services.AddSingleton<ElsaVo.Core.Interfaces.IVpnManager>(sp =>
                    {
                        var stateManager = sp.GetRequiredService<ElsaVo.Core.Interfaces.IVpnStateService>();
                        var mgr = new ElsaVo.Core.Vpn.SingBoxManager(stateManager);
                        mgr.SingBoxPath = System.IO.Path.Combine(ExeDir, "sing-box", "sing-box.exe");
                        return mgr;
                    });
                    services.AddSingleton<ElsaVo.Core.Interfaces.IVpnApiClient>(_ =>
                        new ElsaVo.Core.Api.VpnApiClient(
                            ElsaVo.Core.Api.VpnApiClient.CreateHttpClient(),
                            ApiBaseUrl,
                            AppSecret));
                    services.AddSingleton<ElsaVo.Core.Interfaces.IAuthService>(sp =>
                        new ElsaVo.Core.Auth.AuthService(
                            sp.GetRequiredService<ElsaVo.Core.Interfaces.IVpnApiClient>()));
                    services.AddSingleton<Core.Auth.GoogleDesktopAuthService>(
                        new Core.Auth.GoogleDesktopAuthService(
                            GoogleDesktopClientId,
                            GoogleDesktopClientSecret));
                    services.AddSingleton<ViewModels.HomeViewModel>();
                    services.AddSingleton<ViewModels.MemberViewModel>();
                    services.AddSingleton<ViewModels.SettingsViewModel>();
                })
                .Build();
            Log("DI built OK");

            // 启动时强制要求账号登录
            var authSvc = Host.Services.GetRequiredService<ElsaVo.Core.Interfaces.IAuthService>();
            bool freshLogin = false;
            if (!authSvc.IsAccountUser)
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                var login = new Windows.LoginWindow();
                login.ShowDialog();
                if (!authSvc.IsAccountUser)
                {
                    // 沿用此前“未登录则退出”的安全策略：未完成登录即不进入主界面。
                    Log("Login not completed, exiting app");
                    Shutdown();
                    return;
                }
                Log($"Startup login result: IsAccountUser={authSvc.IsAccountUser}");
                freshLogin = true;
            }
            MainWindow = new MainWindow();
            MainWindow.Show();
            ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;
            if (freshLogin)
            {
                try
                {
                    var homeVm = Host.Services.GetRequiredService<ViewModels.HomeViewModel>();
                    _ = homeVm.ReinitializeAfterLoginAsync();
                    Log("HomeVM reinit started after login");
                }
                catch (System.Exception ex) { Log("HomeVM reinit after login error: " + ex.Message); }
            }
        }

        private void OnSessionExpired()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (_sessionExpiredHandling) return;
                _sessionExpiredHandling = true;

                Log("SessionExpired: forcing logout");
                try
                {
                    var auth = Host?.Services?.GetService(typeof(ElsaVo.Core.Interfaces.IAuthService))
                        as ElsaVo.Core.Interfaces.IAuthService;
                    // 停止 VPN（如果正在运行）
                    try
                    {
                        var vpnMgr = Host?.Services?.GetService(typeof(ElsaVo.Core.Interfaces.IVpnManager))
                            as ElsaVo.Core.Interfaces.IVpnManager;
                        if (vpnMgr?.IsRunning == true)
                        {
                            Log("SessionExpired: stopping VPN...");
                            vpnMgr.StopAsync(); // 不阻塞，fire and forget
                        }
                    }
                    catch (System.Exception vpnEx) { Log("SessionExpired: stop VPN error: " + vpnEx.Message); }
                    auth?.Logout();
                }
                catch (System.Exception ex) { Log("SessionExpired: logout error: " + ex.Message); }

                System.Windows.MessageBox.Show(
                    "登录状态已失效（当前设备可能已解绑或被移除），\nVPN 连接已断开，请重新登录。",
                    "账号提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                try { MainWindow?.Close(); } catch {}
                Shutdown();
            });
        }

        private static void LoadConfig()
        {
            var configPath = System.IO.Path.Combine(ExeDir, "config.json");
            var localConfigPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "ElsaVo", "config.json");
            var secureConfigPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "ElsaVo", "config_secure.json");
            bool loaded = false;

            // 优先读取 DPAPI 加密的安全配置
            if (System.IO.File.Exists(secureConfigPath))
            {
                try
                {
                    var json = System.Text.Json.JsonDocument.Parse(
                        System.IO.File.ReadAllText(secureConfigPath));
                    var root = json.RootElement;
                    if (root.TryGetProperty("apiBaseUrl", out var url))
                        ApiBaseUrl = url.GetString() ?? ApiBaseUrl;
                    if (root.TryGetProperty("appSecret", out var secret))
                        AppSecret = TryDecrypt(secret.GetString() ?? "");
                    if (root.TryGetProperty("aesKey", out var key))
                        AesKey = TryDecrypt(key.GetString() ?? "");
                    if (root.TryGetProperty("googleDesktopClientId", out var desktopClientId))
                        GoogleDesktopClientId = desktopClientId.GetString() ?? "";
                    if (root.TryGetProperty("googleDesktopClientSecret", out var desktopClientSecret))
                        GoogleDesktopClientSecret = desktopClientSecret.GetString() ?? "";
                    loaded = !string.IsNullOrEmpty(AppSecret) && !string.IsNullOrEmpty(AesKey);
                    if (loaded) Log("Config loaded from secure storage");
                }
                catch (System.Exception ex) { Log("Secure config error: " + ex.Message); }
            }

            // Google 下载/桌面 OAuth 客户端是普通公开标识，不绑定账号密钥体系。
            // 旧版或半更新安装的 secure config 可能只有 API 私密字段、缺少这两个公开 OAuth 字段；
            // 此时继续读取可信的 exe 同级 config.json / LocalAppData config.json。
            if (string.IsNullOrEmpty(GoogleDesktopClientId))
            {
                foreach (var path in new[] { configPath, localConfigPath })
                {
                    if (!System.IO.File.Exists(path)) continue;
                    try
                    {
                        var json = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
                        var root = json.RootElement;
                        if (root.TryGetProperty("googleDesktopClientId", out var desktopClientId))
                        {
                            GoogleDesktopClientId = desktopClientId.GetString() ?? "";
                            if (!string.IsNullOrEmpty(GoogleDesktopClientId))
                                Log($"googleDesktopClientId loaded from {path}");
                        }
                        if (root.TryGetProperty("googleDesktopClientSecret", out var desktopClientSecret))
                            GoogleDesktopClientSecret = desktopClientSecret.GetString() ?? "";
                        if (!string.IsNullOrEmpty(GoogleDesktopClientId)) break;
                    }
                    catch { }
                }
            }

            // 回退：从明文 config.json 加载，自动加密保存
            if (!loaded)
            {
                foreach (var path in new[] { configPath, localConfigPath })
                {
                    if (System.IO.File.Exists(path))
                    {
                        try
                        {
                            var json = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
                            var root = json.RootElement;
                            if (root.TryGetProperty("apiBaseUrl", out var url))
                                ApiBaseUrl = url.GetString() ?? ApiBaseUrl;
                            if (root.TryGetProperty("appSecret", out var secret))
                                AppSecret = secret.GetString() ?? AppSecret;
                            if (root.TryGetProperty("aesKey", out var key))
                                AesKey = key.GetString() ?? AesKey;
                            if (root.TryGetProperty("googleDesktopClientId", out var desktopClientId))
                                GoogleDesktopClientId = desktopClientId.GetString() ?? "";
                            loaded = !string.IsNullOrEmpty(AppSecret) && !string.IsNullOrEmpty(AesKey);
                            if (loaded)
                            {
                                Log($"Config loaded from {path}");
                                // 自动迁移到加密存储
                                try { if (!System.IO.File.Exists(secureConfigPath)) SaveSecureConfig(); } catch { }
                                break;
                            }
                        }
                        catch (System.Exception ex) { Log($"Config parse error ({path}): " + ex.Message); }
                    }
                }
            }

            // 最终回退：从 local.properties 读取
            if (string.IsNullOrEmpty(AppSecret) || string.IsNullOrEmpty(AesKey))
            {
                TryLoadFromLocalProperties();
                loaded = !string.IsNullOrEmpty(AppSecret) && !string.IsNullOrEmpty(AesKey);
            }

            // 域名迁移：旧 API 域名到新 API 域名的迁移随 DPAPI 配置一起提交，
            // 否则当前安装目录中的加密 API 配置会继续忽略旧版 config.json 中的新地址。
            if (loaded && Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var apiUri) &&
                apiUri.Host.Equals("legacy.backend.example", StringComparison.OrdinalIgnoreCase))
            {
                ApiBaseUrl = "https://gateway.backend.example";
                Log("API 域名迁移: legacy.backend.example -> gateway.backend.example");

                try { if (System.IO.File.Exists(secureConfigPath)) SaveSecureConfig(); }
                catch (System.Exception ex) { Log("Migration save failed: " + ex.Message); }
            }

            // 环境变量覆盖（最高优先级，CI/测试场景使用）
            var envUrl = System.Environment.GetEnvironmentVariable("LANVEREL_API_URL");
            if (!string.IsNullOrEmpty(envUrl)) ApiBaseUrl = envUrl;
            var envSecret = System.Environment.GetEnvironmentVariable("LANVEREL_APP_SECRET");
            if (!string.IsNullOrEmpty(envSecret)) AppSecret = envSecret;
            var envKey = System.Environment.GetEnvironmentVariable("LANVEREL_AES_KEY");
            if (!string.IsNullOrEmpty(envKey)) AesKey = envKey;
            var envGoogleClientId = System.Environment.GetEnvironmentVariable("LANVEREL_GOOGLE_CLIENT_ID");
            if (!string.IsNullOrEmpty(envGoogleClientId)) GoogleDesktopClientId = envGoogleClientId;
            var envGoogleClientSecret = System.Environment.GetEnvironmentVariable("LANVEREL_GOOGLE_CLIENT_SECRET");
            if (!string.IsNullOrEmpty(envGoogleClientSecret)) GoogleDesktopClientSecret = envGoogleClientSecret;
            var envGoogleAuthUrl = System.Environment.GetEnvironmentVariable("LANVEREL_GOOGLE_AUTH_URL");
            if (!string.IsNullOrEmpty(envGoogleAuthUrl)) ElsaVo.Core.Auth.GoogleDesktopAuthService.AuthorizationEndpoint = envGoogleAuthUrl;
            var envGoogleTokenUrl = System.Environment.GetEnvironmentVariable("LANVEREL_GOOGLE_TOKEN_URL");
            if (!string.IsNullOrEmpty(envGoogleTokenUrl)) ElsaVo.Core.Auth.GoogleDesktopAuthService.TokenEndpoint = envGoogleTokenUrl;

            // 将 AesKey 设置为进程环境变量，供 SingBoxManager 读取（密钥不在进程参数中）
            System.Environment.SetEnvironmentVariable("LANVEREL_AES_KEY", AesKey);

            if (!loaded)
            {
                Log("WARNING: No config found. AppSecret or AesKey is empty.");
                return;
            }
            Log("Config loaded");
        }
        private static string TryDecrypt(string cipher)
        {
            if (string.IsNullOrEmpty(cipher)) return "";
            try
            {
                var decrypted = ElsaVo.Core.Crypto.DpapiHelper.Decrypt(cipher);
                // Decrypt 解密失败返回 ""，此时尝试作为明文使用；过短的值同样视为明文
                return string.IsNullOrEmpty(decrypted) || cipher.Length < 50 ? cipher : decrypted;
            }
            catch
            {
                return cipher; // 可能是明文密钥（开发环境）
            }
        }

        /// <summary>
        /// 从 exe 目录向上搜索 local.properties 文件（开发环境回退）
        /// </summary>
        private static void TryLoadFromLocalProperties()
        {
            var dir = ExeDir;
            for (int i = 0; i < 10; i++)
            {
                var path = System.IO.Path.Combine(dir, "local.properties");
                if (System.IO.File.Exists(path))
                {
                    try
                    {
                        foreach (var line in System.IO.File.ReadAllLines(path))
                        {
                            var trimmed = line.Trim();
                            if (trimmed.StartsWith("app.secret=") && string.IsNullOrEmpty(AppSecret))
                                AppSecret = trimmed.Substring("app.secret=".Length).Trim();
                            else if (trimmed.StartsWith("aes.key=") && string.IsNullOrEmpty(AesKey))
                                AesKey = trimmed.Substring("aes.key=".Length).Trim().Replace("\\=", "=");
                        }
                        Log($"Loaded secrets from local.properties at {dir}");
                    }
                    catch (System.Exception ex) { Log("local.properties parse error: " + ex.Message); }
                    return;
                }
                var parent = System.IO.Directory.GetParent(dir);
                if (parent == null) break;
                dir = parent.FullName;
            }
        }

        /// <summary>将密钥保存为 DPAPI 加密格式</summary>
        private static void SaveSecureConfig()
        {
            try
            {
                var localDir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "ElsaVo");
                var securePath = System.IO.Path.Combine(localDir, "config_secure.json");
                
                if (string.IsNullOrEmpty(AppSecret) && string.IsNullOrEmpty(AesKey)) return;

                var json = System.Text.Json.JsonSerializer.Serialize(new
                {
                    apiBaseUrl = ApiBaseUrl,
                    appSecret = Core.Crypto.DpapiHelper.Encrypt(AppSecret),
                    aesKey = Core.Crypto.DpapiHelper.Encrypt(AesKey),
                    googleDesktopClientId = GoogleDesktopClientId,
                    googleDesktopClientSecret = GoogleDesktopClientSecret
                });
                System.IO.Directory.CreateDirectory(localDir);
                // 若文件只读或隐藏则先去掉属性
                if (System.IO.File.Exists(securePath))
                    System.IO.File.SetAttributes(securePath, System.IO.FileAttributes.Normal);
                System.IO.File.WriteAllText(securePath, json);
                System.IO.File.SetAttributes(securePath, System.IO.FileAttributes.Hidden);
            }
            catch (System.Exception ex) { Log("Save secure config error: " + ex.Message); }
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            if (Host != null)
            {
                var vpnMgr = Host.Services.GetService(typeof(ElsaVo.Core.Interfaces.IVpnManager))
                    as ElsaVo.Core.Interfaces.IVpnManager;
                vpnMgr?.Dispose();
                Host.Dispose();
            }
            base.OnExit(e);
        }

        /// <summary>API 服务地址</summary>
        public static string ApiBaseUrl { get; private set; } = "https://gateway.backend.example";
        /// <summary>AppSecret — 从 local.properties 读取，不再硬编码</summary>
        public static string AppSecret { get; private set; } = "";
        /// <summary>AES 密钥 — 从 local.properties 读取，不再硬编码</summary>
        public static string AesKey { get; private set; } = "";

        public static string GoogleDesktopClientId { get; private set; } = "";
        public static string GoogleDesktopClientSecret { get; private set; } = "";

        /// <summary>exe 所在目录（sing-box 等文件的基准路径）</summary>
        public static string ExeDir { get; private set; } = "";

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.9.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/ElsaVo;V4.3.2.0;component/app.xaml", System.UriKind.Relative);
            
            #line 1 "..\\..\\ElsaVo.App\\App.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.9.0")]
        [System.STAThreadAttribute()]
        public static void Main() {
            ElsaVo.App.App app = new ElsaVo.App.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
