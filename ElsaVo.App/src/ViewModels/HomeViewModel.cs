/*
 * Drives the VPN home screen's bindable state: the selected node and its cached latency,
 * connect-button visuals, status text and color, live traffic, account quota, rotating notices and
 * ban alerts. The constructor subscribes to the state service's StateChanged and starts the 1 s
 * traffic, 10 s disconnect-signal and 60 s quota timers, then begins registration and config
 * loading without waiting. Connect requests flow through ToggleConnectAsync, which syncs hosts
 * rules, arms a per-second watchdog and starts the manager, retrying once with a force-refreshed
 * config on certain errors. Every state transition funnels through OnStateChanged on the UI
 * thread, which rewrites the visual fields and raises ConnectVisualStateChanged for listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElsaVo.App.Helpers;
using ElsaVo.Core.Api;
using ElsaVo.Core.Hosts;
using ElsaVo.Core.Interfaces;
using ElsaVo.Core.Models;
using ElsaVo.Core.Vpn;

namespace ElsaVo.App.ViewModels;

public partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// Starts and stops the tunnel; IsRunning and IsTunAlive are read by the toggle command and the
    /// connect watchdog.
    /// </summary>
    private readonly IVpnManager _vpnManager;
    /// <summary>
    /// Source of the current VPN state, error message and traffic counters; its StateChanged event
    /// is the main way visuals get updated.
    /// </summary>
    private readonly IVpnStateService _stateManager;
    private readonly IAuthService _authService;
    /// <summary>
    /// Ticks every second to copy traffic totals and speeds into the text properties.
    /// </summary>
    private readonly DispatcherTimer _trafficTimer;
    /// <summary>
    /// Ticks every 10 s to poll the server for a disconnect signal while connected.
    /// </summary>
    private readonly DispatcherTimer _disconnectCheckTimer;
    /// <summary>
    /// Ticks every 60 s to refresh used, limit and remaining quota text.
    /// </summary>
    private readonly DispatcherTimer _quotaTimer;
    /// <summary>
    /// Created stopped; armed only for the span of a connect attempt by StartConnectWatchdog.
    /// </summary>
    private readonly DispatcherTimer _connectWatchdogTimer;
    /// <summary>
    /// After reaching Connected, disconnect-signal polling is skipped for this long so a fresh
    /// session is not stopped by a stale signal.
    /// </summary>
    private static readonly TimeSpan DisconnectSignalGracePeriod = TimeSpan.FromSeconds(20);
    /// <summary>
    /// MinValue means no Connected transition has been seen yet, in which case the grace-period
    /// check is bypassed.
    /// </summary>
    private DateTime _connectedAt = DateTime.MinValue;
    /// <summary>
    /// Consecutive positive disconnect signals; two in a row are needed before the VPN is stopped.
    /// </summary>
    private int _disconnectSignalHitCount;
    /// <summary>
    /// Watchdog ticks used in the current connect attempt, capped at 30.
    /// </summary>
    private int _connectWatchdogAttempts;

    [ObservableProperty]
    private string _serverFlag = "🌐";

    [ObservableProperty]
    private string _serverName = "加载中...";

    [ObservableProperty]
    private string _nodeDelayText = "—— ms";

    [ObservableProperty]
    private string _nodeDelayColor = "#98A2B3";

    [ObservableProperty]
    private double _nodeDelayBar1Opacity = 0.25;

    [ObservableProperty]
    private double _nodeDelayBar2Opacity = 0.25;

    [ObservableProperty]
    private double _nodeDelayBar3Opacity = 0.25;

    [ObservableProperty]
    private double _nodeDelayBar4Opacity = 0.25;

    [ObservableProperty]
    private string _connectButtonText = "连接";

    /// <summary>
    /// 连接按钮视觉状态。
    /// </summary>
    [ObservableProperty]
    private ConnectVisualKind _visualKind = ConnectVisualKind.Disconnected;

    [ObservableProperty]
    private string _statusText = "未连接";

    [ObservableProperty]
    private string _statusSubtitle = "您的网络未受保护，点击按钮连接";

    /// <summary>
    /// 状态语义色统一来源。
    /// 在 setter 里同步派发 OnPropertyChanged(StatusColor) 通知，避免双源。
    /// </summary>
    [ObservableProperty]
    private StatusTone _statusTone;

    /// <summary>
    /// 状态文案色（#RRGGBB）。随 <see cref="StatusTone"/> 变化；由 <see cref="AppTheme.StatusHex"/>
    /// 映射到当前主题的 <c>Status.*</c> 语义色。主题切换时 <c>AppTheme.ThemeChanged</c>
    /// 会主动重发 <c>PropertyChanged</c>，让绑定同步更新，无需重启。
    /// </summary>
    public string StatusColor => AppTheme.StatusHex(StatusTone);

    partial void OnStatusToneChanged(StatusTone value) => OnPropertyChanged(nameof(StatusColor));

    [ObservableProperty]
    private string _uploadText = "0 B";

    [ObservableProperty]
    private string _downloadText = "0 B";

    [ObservableProperty]
    private string _totalUsedText = "0 B";

    [ObservableProperty]
    private string _totalLimitText = "0 B";

    [ObservableProperty]
    private string _remainingText = "0 B";

    [ObservableProperty]
    private string _uploadSpeedText = "0 B/s";

    [ObservableProperty]
    private string _downloadSpeedText = "0 B/s";

    [ObservableProperty]
    private ServerConfig? _selectedServer;

    [ObservableProperty]
    private bool _hasNotification;

    [ObservableProperty]
    private string _notificationText = "暂无通知";

    [ObservableProperty]
    private bool _notificationVisible = true;

    // ─── 通知管理 ───
    private List<NotificationItem> _notifications = new();
    /// <summary>
    /// Position in _notifications of the notice being shown; reset to 0 on every load and wrapped
    /// modulo the count.
    /// </summary>
    private int _notificationIndex;
    /// <summary>
    /// Replaced with a new timer on each non-empty load; the previous one is stopped first so only
    /// one rotates at a time.
    /// </summary>
    private DispatcherTimer? _notificationTimer;

    /// <summary>
    /// Null when the list is empty, otherwise the item at the current rotation index.
    /// </summary>
    public NotificationItem? CurrentNotification
        => _notifications.Count > 0 ? _notifications[_notificationIndex] : null;

    [ObservableProperty]
    private string _banAlertMessage = "";

    public HomeViewModel(IVpnManager vpnManager, IVpnStateService stateManager, IAuthService authService)
    {
        _vpnManager = vpnManager;
        _stateManager = stateManager;
        _authService = authService;

        // The event may be raised off the UI thread; OnStateChanged re-dispatches itself onto the
        // dispatcher.
        _stateManager.StateChanged += OnStateChanged;

        _trafficTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _trafficTimer.Tick += (_, _) => UpdateTraffic();
        _trafficTimer.Start();

        _disconnectCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // Ticks run every 10 s regardless of state; CheckDisconnectSignal returns at once when not
        // connected.
        _disconnectCheckTimer.Tick += async (_, _) => await CheckDisconnectSignal();
        _disconnectCheckTimer.Start();

        _quotaTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _quotaTimer.Tick += (_, _) => RefreshQuotaAsync();
        _quotaTimer.Start();

        _connectWatchdogTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _connectWatchdogTimer.Tick += (_, _) => RunConnectWatchdog();

        // 主题切换时主动通知绑定层刷新颜色派生字段。无此订阅时状态文案色要等到下一次
        // RuntimeState 事件才会更新。
        AppTheme.ThemeChanged += () => OnPropertyChanged(nameof(StatusColor));

        // Not awaited, so the constructor returns before registration or config load finish;
        // failures are caught and logged inside.
        InitializeAsync();
    }

    /// <summary>
    /// Registration failure is logged and swallowed so server and quota loading still run;
    /// RefreshQuotaAsync re-attempts registration itself if the uid is still empty.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            App.Log("HomeVM: ensuring registered...");
            await _authService.EnsureRegisteredAsync();
            App.Log($"HomeVM: registered, uid={_authService.Uid}");
        }
        catch (Exception ex)
        {
            App.Log($"HomeVM: registration failed: {ex.Message}");
        }

        // 互不依赖的初始化并行执行，缩短启动时间
        await Task.WhenAll(LoadRecommendedServer(), RefreshQuotaAsync());
    }

    /// <summary>
    /// 登录/登出后重新初始化首页数据（余额、节点列表等）
    /// </summary>
    public async Task ReinitializeAfterLoginAsync()
    {
        App.Log("HomeVM: reinitializing after login/logout...");

        // 重置 UI 状态
        StatusText = "加载中...";
        StatusSubtitle = "正在获取节点信息";
        ConnectButtonText = "连接";
        VisualKind = ConnectVisualKind.Disconnected;
        UploadText = "0 B";
        DownloadText = "0 B";
        UploadSpeedText = "0 B/s";
        DownloadSpeedText = "0 B/s";
        SelectedServer = null;
        ServerName = "加载中...";
        ServerFlag = "🌐";

        // 重新拉取配置和余额
        await InitializeAsync();
        // Once loaded, the status shows the VPN's state again; a load error's or a ban's text stays.
        if (StatusText == "加载中...") SyncStateFromManager();
        App.Log("HomeVM: reinitialized");
    }

    /// <summary>
    /// Chooses the first recommended server, else the first server of any kind; an empty list sets
    /// a no-nodes status. A BanException shows the ban dialog text instead of a load-failure
    /// message.
    /// </summary>
    private async Task LoadRecommendedServer()
    {
        try
        {
            App.Log("HomeVM: loading config...");
            var config = await _authService.GetConfigAsync();
            App.Log($"HomeVM: got {config.Servers.Count} servers, {config.Notifications.Count} notifications");

            var recommended = config.Servers.FirstOrDefault(s => s.IsRecommend)
                              ?? config.Servers.FirstOrDefault();
            if (recommended is not null)
            {
                SelectServer(recommended);
            }
            else
            {
                StatusText = "无可用节点";
            }

            // 处理通知
            LoadNotifications(config.Notifications);
        }
        catch (Exception ex)
        {
            App.Log($"HomeVM error: {ex.Message}");
            if (ex is BanException ban) { ShowBanMessage(ban); return; }
            StatusText = "加载失败: " + ex.Message;
        }
    }

    /// <summary>
    /// A null list is treated as empty. A non-empty list shows its first item's content right away
    /// and starts an 8 s rotation; an empty list hides the notice area and stops any running
    /// rotation.
    /// </summary>
    private void LoadNotifications(List<NotificationItem> notifications)
    {
        _notifications = notifications ?? new List<NotificationItem>();
        _notificationIndex = 0;

        if (_notifications.Count > 0)
        {
            HasNotification = true;
            NotificationText = _notifications[0].Content;
            App.Log($"HomeVM: loaded {_notifications.Count} notifications, first: {_notifications[0].Title}");

            _notificationTimer?.Stop();
            _notificationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _notificationTimer.Tick += (_, _) => SwitchNotification();
            _notificationTimer.Start();
        }
        else
        {
            HasNotification = false;
            NotificationText = "暂无通知";
            _notificationTimer?.Stop();
        }
    }

    private void SwitchNotification()
    {
        // With zero or one notice nothing rotates; with three, index 2 advances to (2+1)%3 = 0.
        if (_notifications.Count <= 1) return;
        _notificationIndex = (_notificationIndex + 1) % _notifications.Count;
        NotificationText = _notifications[_notificationIndex].Content;
        App.Log($"HomeVM: switched to notification #{_notificationIndex}: {_notifications[_notificationIndex].Title}");
    }

    /// <summary>
    /// Updates the node display from a server and its cached latency without probing. The name
    /// loses a "(vless)" tag in ASCII or full-width parentheses, any case, so "Tokyo 01 (VLESS)"
    /// becomes "Tokyo 01".
    /// </summary>
    public void SelectServer(ServerConfig server)
    {
        SelectedServer = server;
        ServerFlag = CountryFlags.GetCountryCode(server.Country);
        ServerName = server.Name
            .Replace("（vless）", "", StringComparison.OrdinalIgnoreCase)
            .Replace("(vless)", "", StringComparison.OrdinalIgnoreCase)
            .Replace("（VLESS）", "", StringComparison.OrdinalIgnoreCase)
            .Replace("(VLESS)", "", StringComparison.OrdinalIgnoreCase)
            .Trim();

        // 显示缓存中的延迟
        var cached = LatencyCache.Get(server.Address, server.Port);
        // A cached -2 is a timeout shown red; any other negative means no measurement and stays
        // grey. Otherwise under 100 ms is green, under 300 ms amber, slower red; for example 150
        // gives amber, "150ms" and three lit bars.
        NodeDelayColor = cached switch
        {
            -2 => "#EF4444",
            < 0 => "#98A2B3",
            < 100 => "#22C55E",
            < 300 => "#F59E0B",
            _ => "#EF4444"
        };
        // -2 must be matched before the general negative arm, or a timeout would show as unknown.
        NodeDelayText = cached switch
        {
            -2 => "超时",
            < 0 => "—— ms",
            _ => $"{cached}ms"
        };

        // 延迟条高亮
        (NodeDelayBar1Opacity, NodeDelayBar2Opacity, NodeDelayBar3Opacity, NodeDelayBar4Opacity) = cached switch
        {
            < 0 => (0.25, 0.25, 0.25, 0.25),
            < 100 => (1.0, 1.0, 1.0, 1.0),
            < 300 => (1.0, 1.0, 1.0, 0.25),
            _ => (1.0, 1.0, 0.25, 0.25)
        };
    }

    /// <summary>
    /// Behaves as disconnect when running, connect when a server is selected, and otherwise only
    /// sets a prompt to pick a node.
    /// </summary>
    [RelayCommand]
    private async Task ToggleConnectAsync()
    {
        if (_vpnManager.IsRunning)
        {
            await _vpnManager.StopAsync();
        }
        else if (SelectedServer is not null)
        {
            // Shows the connecting visuals before the hosts sync so the tap gets feedback even if
            // the sync is slow.
            ShowConnectingImmediately();

            // 每次连接前同步 hosts 规则（版本文件为主，失败则沿用缓存）
            await SyncHostsBeforeConnectAsync();
            // Start the watchdog right before the start, which moves the state to Connecting at
            // once, so it polls while the start is in progress; started before the hosts sync, a
            // tick during a slow sync would see no connecting state and stop it.
            StartConnectWatchdog();
            await _vpnManager.StartAsync(SelectedServer, AppNetworkMode.CurrentMode, HostsBlocklist.Domains);

            // The retry path only runs for an Error state whose message contains one of three
            // start-failure phrases; other errors are left displayed as they are.
            if (_stateManager.CurrentState == VpnState.Error
                && (_stateManager.ErrorMessage.Contains("代理链路未建立", StringComparison.OrdinalIgnoreCase)
                    || _stateManager.ErrorMessage.Contains("sing-box 退出", StringComparison.OrdinalIgnoreCase)
                    || _stateManager.ErrorMessage.Contains("启动失败", StringComparison.OrdinalIgnoreCase)))
            {
                // 首次连接失败：强制刷新配置后重试一次
                App.Log($"HomeVM: first connect failed ({_stateManager.ErrorMessage}), force refresh config and retry once");
                try
                {
                    // The id is saved before the refresh so the retry can find the same node in
                    // the new config, falling back to the recommended node, then to the first one.
                    var oldServerId = SelectedServer.Id;
                    // Cache is cleared before FetchConfigAsync(true) so the retry cannot reuse the
                    // config that just failed.
                    _authService.ClearConfigCache();
                    var config = await _authService.FetchConfigAsync(true);
                    var retryServer = config.Servers.FirstOrDefault(s => s.Id == oldServerId)
                                      ?? config.Servers.FirstOrDefault(s => s.IsRecommend)
                                      ?? config.Servers.FirstOrDefault();
                    // Only one retry is made; an empty refreshed list or an exception leaves the
                    // first attempt's error state showing.
                    if (retryServer is not null)
                    {
                        SelectServer(retryServer);
                        await _vpnManager.StartAsync(retryServer, AppNetworkMode.CurrentMode, HostsBlocklist.Domains);
                    }
                }
                catch (Exception ex)
                {
                    App.Log($"HomeVM: retry after force refresh failed: {ex.Message}");
                }
            }
        }
        else
        {
            StatusText = "请先选择节点";
        }
    }

    /// <summary>
    /// 点击连接后立即切换为“正在连接”视觉状态
    /// </summary>
    private void ShowConnectingImmediately()
    {
        // Returns silently when there is no running Application; off the UI thread it queues
        // itself asynchronously, so the visuals change a moment later rather than at once.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(ShowConnectingImmediately));
            return;
        }

        ConnectButtonText = "断开";
        VisualKind = ConnectVisualKind.Connecting;
        StatusText = "正在连接";
        StatusSubtitle = "正在建立安全连接…";
        StatusTone = StatusTone.Primary;
        App.Log("HomeVM: immediate Connecting visual on tap");
        // Raised after all fields are set so listeners read a consistent button state.
        ConnectVisualStateChanged?.Invoke();
    }

    /// <summary>
    /// 连接前同步 hosts 规则到本地，失败不阻断连接（保留旧缓存）
    /// </summary>
    private async Task SyncHostsBeforeConnectAsync()
    {
        try
        {
            // The second argument is passed as 10; a failed result keeps the previous local rules,
            // which are then passed to StartAsync through HostsBlocklist.Domains.
            var result = await HostsBlocklist.SyncAsync(App.ApiBaseUrl, 10);
            if (result.Success)
                App.Log($"HomeVM: hosts synced, {result.Count} rules, changed={result.Changed}");
            else
                App.Log($"HomeVM: hosts sync failed, keep cache ({result.Error})");
        }
        catch (Exception ex)
        {
            App.Log($"HomeVM: hosts sync error: {ex.Message}");
        }
    }

    /// <summary>
    /// 运行中更新 hosts 后重启 VPN，使 HostsPath 生效
    /// </summary>
    public async Task RestartForRulesAsync(string reason)
    {
        // Does nothing unless a tunnel is running with a selected server. The stop, a 500 ms
        // pause, a fresh sync and a start run in that order so the new hosts rules are loaded by
        // the restarted tunnel.
        if (!_vpnManager.IsRunning || SelectedServer is null) return;
        App.Log($"HomeVM: restarting VPN for rule change: {reason}");
        await _vpnManager.StopAsync();
        await Task.Delay(500);
        await SyncHostsBeforeConnectAsync();
        await _vpnManager.StartAsync(SelectedServer, AppNetworkMode.CurrentMode, HostsBlocklist.Domains);
    }

    /// <summary>
    /// Maps each VpnState to button text, visual kind, status text, subtitle and tone, always
    /// applied on the UI thread. Error shows the state service's own error message as the status
    /// text; unknown states fall back to the disconnected look.
    /// </summary>
    private void OnStateChanged(VpnState state)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => OnStateChanged(state));
            return;
        }

        App.Log($"HomeVM: OnStateChanged {state}");

        // Connected records the time that starts the disconnect-signal grace period and clears the
        // signal counter.
        if (state == VpnState.Connected)
        {
            _connectedAt = DateTime.UtcNow;
            _disconnectSignalHitCount = 0;
        }
        else if (state is not (VpnState.Connecting or VpnState.Reconnecting))
        {
            _disconnectSignalHitCount = 0;
        }

        // 状态文案 / 语义色映射。
        var (btnText, visualKind, statusText, subtitle, statusTone) = state switch
        {
            VpnState.Connected => (
                "断开",
                ConnectVisualKind.Connected,
                "已连接",
                "您的网络已加密保护",
                StatusTone.Success),
            VpnState.Connecting => (
                "断开",
                ConnectVisualKind.Connecting,
                "正在连接",
                "正在建立安全连接…",
                StatusTone.Primary),
            VpnState.Reconnecting => (
                "断开",
                ConnectVisualKind.Reconnecting,
                "重连中",
                "正在重新建立安全连接…",
                StatusTone.Primary),
            VpnState.Disconnecting => (
                "连接",
                ConnectVisualKind.Disconnecting,
                "断开中",
                "正在断开安全连接…",
                StatusTone.Neutral),
            VpnState.Disconnected => (
                "连接",
                ConnectVisualKind.Disconnected,
                "未连接",
                "您的网络未受保护，点击按钮连接",
                StatusTone.Neutral),
            VpnState.Error => (
                "连接",
                ConnectVisualKind.Error,
                _stateManager.ErrorMessage,
                "连接失败，请切换节点或重试",
                StatusTone.Error),
            _ => (
                "连接",
                ConnectVisualKind.Disconnected,
                "未连接",
                "您的网络未受保护，点击按钮连接",
                StatusTone.Neutral),
        };

        ConnectButtonText = btnText;
        VisualKind = visualKind;
        StatusText = statusText;
        StatusSubtitle = subtitle;
        StatusTone = statusTone;
        App.Log($"HomeVM: OnStateChanged {state} done, ConnectVisualStateChanged hasSubscribers={ConnectVisualStateChanged != null}");
        ConnectVisualStateChanged?.Invoke();
    }

    /// <summary>
    /// Raised after any change to connect visuals, from state transitions, the immediate connecting
    /// view and the server-requested disconnect.
    /// </summary>
    public event Action? ConnectVisualStateChanged;

    /// <summary>
    /// Reads the state service's current totals and speeds on every tick, connected or not, and
    /// formats them for display.
    /// </summary>
    private void UpdateTraffic()
    {
        var data = _stateManager.Traffic;
        UploadText = TrafficFormatter.Format(data.UploadBytes);
        DownloadText = TrafficFormatter.Format(data.DownloadBytes);
        UploadSpeedText = TrafficFormatter.FormatSpeed(data.UploadSpeed);
        DownloadSpeedText = TrafficFormatter.FormatSpeed(data.DownloadSpeed);
    }

    /// <summary>
    /// Ensures a uid first and gives up quietly if registration still yields none. A banned status
    /// or a BanException switches to the ban message instead of updating the quota; other errors
    /// are only logged.
    /// </summary>
    private async Task RefreshQuotaAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(_authService.Uid))
                await _authService.EnsureRegisteredAsync();

            if (string.IsNullOrEmpty(_authService.Uid))
            {
                App.Log("HomeVM: Uid still empty after registration, skip quota");
                return;
            }

            var status = await _authService.GetStatusAsync();
            App.Log($"HomeVM: status OK, totalUsed={status.TotalUsed}, totalLimit={status.TotalBytesLimit}, upload={status.UploadBytes}, download={status.DownloadBytes}");

            if (status.Banned)
            {
                ShowBanMessage(status);
                return;
            }

            TotalUsedText = VpnApiClient.FormatTraffic(status.TotalUsed);
            // A limit of zero or less is shown as unlimited. Otherwise remaining is clamped at
            // zero, so with a 10 GB limit and 12 GB used it shows 0 rather than a negative value.
            if (status.TotalBytesLimit > 0)
            {
                TotalLimitText = VpnApiClient.FormatTraffic(status.TotalBytesLimit);
                RemainingText = VpnApiClient.FormatTraffic(Math.Max(0, status.TotalBytesLimit - status.TotalUsed));
            }
            else
            {
                TotalLimitText = "无限制";
                RemainingText = "无限制";
            }

            App.Log($"HomeVM: quota updated used={TotalUsedText} limit={TotalLimitText} remain={RemainingText}");
        }
        catch (Exception ex)
        {
            if (ex is BanException ban) { ShowBanMessage(ban); return; }
            App.Log($"HomeVM quota refresh error: {ex.Message}");
        }
    }

    /// <summary>
    /// A positive BannedUntil is read as Unix seconds and shown in local time; zero or less is
    /// shown as a permanent ban. A blank reason is replaced by a not-provided label.
    /// </summary>
    private void ShowBanMessage(BanException ex)
    {
        var until = ex.BannedUntil > 0
            ? DateTimeOffset.FromUnixTimeSeconds(ex.BannedUntil).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
            : "永久";
        var reason = string.IsNullOrWhiteSpace(ex.BanReason) ? "未提供" : ex.BanReason;

        StatusText = "账号已被封禁";
        StatusSubtitle = $"原因：{reason}";
        StatusTone = StatusTone.Error;
        BanAlertMessage = ""; // 先清空再设，确保连续封禁也能触发通知
        BanAlertMessage = $"您的账号已被服务器封禁。\n\n封禁至：{until}\n原因：{reason}";
    }

    /// <summary>
    /// Same text as the exception overload, built from a status response that reports Banned.
    /// </summary>
    private void ShowBanMessage(StatusResponse status)
    {
        var until = status.BannedUntil > 0
            ? DateTimeOffset.FromUnixTimeSeconds(status.BannedUntil).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
            : "永久";
        var reason = string.IsNullOrWhiteSpace(status.BanReason) ? "未提供" : status.BanReason;

        StatusText = "账号已被封禁";
        StatusSubtitle = $"原因：{reason}";
        StatusTone = StatusTone.Error;
        BanAlertMessage = ""; // 先清空再设，确保连续封禁也能触发通知
        BanAlertMessage = $"您的账号已被服务器封禁。\n\n封禁至：{until}\n原因：{reason}";
    }

    /// <summary>
    /// Asks the server whether to drop the session, but only while connected and past the grace
    /// period. Polling every 10 s with two consecutive hits required means a stop happens at the
    /// earliest on the second positive tick, about 10 s after the first; a negative answer resets
    /// the count.
    /// </summary>
    private async Task CheckDisconnectSignal()
    {
        if (!_stateManager.IsConnected) return;

        try
        {
            if (_connectedAt != DateTime.MinValue && DateTime.UtcNow - _connectedAt < DisconnectSignalGracePeriod)
            {
                return;
            }

            var (shouldDisconnect, reason) = await _authService.CheckDisconnectSignalAsync();
            if (shouldDisconnect)
            {
                _disconnectSignalHitCount++;
                if (_disconnectSignalHitCount < 2)
                {
                    return; // 单次误判不断连
                }

                // The counter is reset before stopping so a later session does not start halfway
                // to a disconnect.
                _disconnectSignalHitCount = 0;
                var disconnectReason = string.IsNullOrWhiteSpace(reason) ? "账号状态已变更，请重新连接" : reason.Trim();
                App.Log($"HomeVM: 收到断连信号，停止VPN: {disconnectReason}");
                await _vpnManager.StopAsync();
                // Queued after StopAsync so this reason text is applied after the state change the
                // stop causes, replacing the plain disconnected text with the server's reason.
                var dp = Application.Current?.Dispatcher;
                if (dp is not null)
                    dp.BeginInvoke(() =>
                    {
                        StatusText = "连接已断开";
                        StatusSubtitle = $"原因：{disconnectReason}";
                        StatusTone = StatusTone.Error;
                        ConnectVisualStateChanged?.Invoke();
                    });
            }
            else
            {
                _disconnectSignalHitCount = 0;
            }
        }
        catch
        {
            // 网络错误忽略，下次继续判
        }
    }

    /// <summary>
    /// 从当前状态同步首页UI（页面导航回首页时调用）
    /// </summary>
    public void SyncStateFromManager()
    {
        _stateManager.NotifyCurrentState();
    }

    /// <summary>
    /// Resets the attempt counter so every connect gets its own 30-tick budget.
    /// </summary>
    private void StartConnectWatchdog()
    {
        _connectWatchdogAttempts = 0;
        _connectWatchdogTimer.Start();
    }

    private void StopConnectWatchdog()
    {
        _connectWatchdogTimer.Stop();
        _connectWatchdogAttempts = 0;
    }

    /// <summary>
    /// 连接中每秒检查一次：进程与 TUN 均已建立时纠正状态为已连接，最多轮询 30 次
    /// </summary>
    private void RunConnectWatchdog()
    {
        var state = _stateManager.CurrentState;
        if (state is not (VpnState.Connecting or VpnState.Reconnecting))
        {
            StopConnectWatchdog();
            return;
        }

        if (_vpnManager.IsRunning && _vpnManager.IsTunAlive())
        {
            App.Log("HomeVM: [看门狗] 进程与 TUN 均已建立，强制纠正状态为已连接");
            // UpdateState changes the stored state; NotifyCurrentState then re-raises it so
            // OnStateChanged applies the connected visuals.
            _stateManager.UpdateState(VpnState.Connected, null);
            _stateManager.NotifyCurrentState();
            StopConnectWatchdog();
            return;
        }

        _connectWatchdogAttempts++;
        if (_connectWatchdogAttempts >= 30)
        {
            App.Log("HomeVM: [看门狗] 30 秒仍未建立 TUN，停止轮询（交给启动失败路径）");
            StopConnectWatchdog();
        }
    }
}
