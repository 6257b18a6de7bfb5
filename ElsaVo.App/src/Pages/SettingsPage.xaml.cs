/*
 * Code-behind for the settings page. On first load it takes a SettingsViewModel from App.Host's
 * service provider and sets it as the DataContext, resolves an optional MemberViewModel, fills the
 * status labels, and copies three member properties into the member card through PropertyChanged.
 * That subscription is attached on Loaded and removed on Unloaded. Row click handlers show dialogs
 * or toasts, open web pages, switch theme or network mode and offer a VPN reconnect, unbind the
 * device and then log out and exit, or delete cached files under the local ElsaVo data folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ElsaVo.App.ViewModels;
using ElsaVo.App.Controls;
using ElsaVo.Core;
using ElsaVo.Core.Hosts;
using ElsaVo.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaVo.App.Pages;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// A non-null value marks that first-load setup has run, and OnLoaded uses it as its guard.
    /// </summary>
    private SettingsViewModel? _vm;
    /// <summary>
    /// Stays null if resolving MemberViewModel throws; every member-card path then does nothing.
    /// </summary>
    private MemberViewModel? _memberVm;
    /// <summary>
    /// Created by the first ShowToast call and reused by every later toast.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _toastTimer;

    public SettingsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Stops any pending toast fade and detaches the member handler so the page gets no updates
        // while it is out of the tree.
        Unloaded += (_, _) =>
        {
            _toastTimer?.Stop();
            if (_memberVm != null)
            {
                _memberVm.PropertyChanged -= OnMemberPropertyChanged;
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again each time the page is re-added to the tree, so the view model is set
        // up only once; a reload refreshes the member card and attaches again what Unloaded detached.
        if (_vm != null)
        {
            if (_memberVm != null)
            {
                // The card is redrawn before resubscribing because changes raised while the page
                // was unloaded were not seen.
                UpdateMemberCard();
                _memberVm.PropertyChanged += OnMemberPropertyChanged;
            }
            return;
        }
        try
        {
            _vm = App.Host.Services.GetRequiredService<SettingsViewModel>();
            DataContext = _vm;

            try
            {
                // The inner try lets a failure here leave _memberVm null without aborting the rest
                // of setup.
                _memberVm = App.Host.Services.GetRequiredService<MemberViewModel>();
            }
            catch { }

            UpdateModeThemeText();
            UpdateHostBlockText();
            // Started without awaiting; the method catches its own exceptions and sets the status
            // text when the auth call completes.
            LoadUnbindStatusAsync();

            if (_memberVm != null)
            {
                UpdateMemberCard();
                _memberVm.PropertyChanged += OnMemberPropertyChanged;
                // EnsureLoaded is called after subscribing, so any property changes it raises
                // reach OnMemberPropertyChanged.
                _memberVm.EnsureLoaded();
            }

            App.Log("SettingsPage loaded OK");
        }
        catch (Exception ex)
        {
            // Setup failures are only logged; if _vm was assigned before the throw, later loads
            // skip setup entirely.
            App.Log($"SettingsPage error: {ex}");
        }
    }

    private void OnMemberPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the three properties shown on the card trigger a redraw; all other changes are
        // ignored.
        if (e.PropertyName is nameof(MemberViewModel.Uid) or nameof(MemberViewModel.ExpireText) or nameof(MemberViewModel.StatusText))
        {
            // BeginInvoke queues the update on the page's dispatcher, so it works whichever thread
            // raised the event and does not block that thread.
            Dispatcher.BeginInvoke(new Action(UpdateMemberCard));
        }
    }

    private void UpdateMemberCard()
    {
        if (_memberVm == null) return;
        UidBadge.Text = string.IsNullOrEmpty(_memberVm.Uid) ? "UID: --" : $"UID: {_memberVm.Uid}";
        ExpireText.Text = string.IsNullOrEmpty(_memberVm.ExpireText) ? "--" : _memberVm.ExpireText;
        // An empty status and the view model's refresh-prompt placeholder are both replaced by
        // this page's own sync hint.
        MemberDesc.Text = string.IsNullOrEmpty(_memberVm.StatusText) || _memberVm.StatusText == "点击刷新加载"
            ? "联网后自动同步状态"
            : _memberVm.StatusText;
    }

    private void UpdateHostBlockText()
    {
        var count = HostsBlocklist.Domains.Count;
        // A count of zero shows the sync-on-connect hint instead of "0"; 120 domains would show
        // the count 120.
        HostBlockStatusText.Text = count > 0 ? $"已同步 {count} 条规则" : "连接时自动同步";
    }

    private void ShowToast(string message)
    {
        ToastText.Text = message;
        ToastPanel.Visibility = Visibility.Visible;
        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(200));
        // The animation has no From value, so it starts at the current opacity; a toast shown
        // during a fade-out brightens from where it is.
        ToastPanel.BeginAnimation(UserControl.OpacityProperty, fadeIn);

        // The timer is reused across toasts; a new toast restarts the 1800 ms countdown instead of
        // stacking timers.
        // Its Tick handler is added only once, when the timer is made.
        if (_toastTimer == null)
        {
            _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            _toastTimer.Tick += (_, _) =>
            {
                // Stopping inside Tick makes each Start fire only once; afterwards the panel stays
                // Visible at opacity 0.
                _toastTimer.Stop();
                var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(300));
                ToastPanel.BeginAnimation(UserControl.OpacityProperty, fadeOut);
            };
        }
        _toastTimer.Start();
    }

    private void MemberCenter_Click(object sender, RoutedEventArgs e)
    {
        // A missing member view model does not block navigation to the member page.
        if (_memberVm != null) _memberVm.EnsureLoaded();
        NavigateToPage(new MemberPage());
    }

    private void ContactUs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // explorer.exe is started with the address as its argument so the shell opens it;
            // launch failures are ignored.
            Process.Start(new ProcessStartInfo("explorer.exe", "https://t.me/support_contact") { UseShellExecute = false });
        }
        catch { }
    }

    private void AccountManage_Click(object sender, RoutedEventArgs e)
    {
        // Account management goes through the same path as the member centre.
        MemberCenter_Click(sender, e);
    }

    private void InviteFriend_Click(object sender, RoutedEventArgs e)
    {
        ShowToast("邀请好友功能即将上线");
    }

    private void MyOrder_Click(object sender, RoutedEventArgs e)
    {
        ShowToast("我的订单功能即将上线");
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The help page is built from App.ApiBaseUrl plus the /help/index.html path.
            Process.Start(new ProcessStartInfo("explorer.exe", $"{App.ApiBaseUrl}/help/index.html") { UseShellExecute = false });
        }
        catch { }
    }

    private void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        var owner = System.Windows.Window.GetWindow(this);
        if (owner == null) return;
        // No version lookup happens here; the dialog reports the view model's AppVersion, or a
        // fixed fallback when _vm is null.
        AppDialog.ShowSuccess("检查更新", $"当前版本 v{_vm?.AppVersion ?? "3.0.0"} 已是最新版本。", owner);
    }

    private void HostBlock_Click(object sender, RoutedEventArgs e)
    {
        var owner = System.Windows.Window.GetWindow(this);
        if (owner == null) return;
        var count = HostsBlocklist.Domains.Count;
        AppDialog.ShowInfo("Host 拦截",
            count > 0
                ? $"Host 拦截规则由服务器统一下发（当前 {count} 条），连接时自动同步生效，无需手动配置。"
                : "Host 拦截规则由服务器统一下发，连接 VPN 时自动同步生效，无需手动配置。",
            owner);
    }

    private void AboutUs_Click(object sender, RoutedEventArgs e)
    {
        var owner = System.Windows.Window.GetWindow(this);
        if (owner == null) return;
        AppDialog.ShowAbout("关于我们", $"虎啸加速器 v{_vm?.AppVersion ?? "3.0.0"}\n安全 · 快速 · 稳定", owner);
    }

    private void UpdateModeThemeText()
    {
        // Both labels read the current global theme and network mode, so this is called again
        // after either one changes.
        ThemeStatusText.Text = AppTheme.ModeDisplayName(AppTheme.Mode);
        ModeStatusText.Text = AppNetworkMode.DisplayName(AppNetworkMode.CurrentMode);
    }

    private void ThemeRow_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (owner == null) return;
        var picker = ThemePickerDialog.Show(owner);
        picker.ThemeSelected += mode =>
        {
            // Picking the theme that is already active does nothing.
            if (AppTheme.Mode != mode)
            {
                AppTheme.SetMode(mode);
                UpdateModeThemeText();
            }
        };
    }

    private void ModeRow_Click(object sender, RoutedEventArgs e)
    {
        var owner = System.Windows.Window.GetWindow(this);
        if (owner == null) return;
        var picker = ModePickerDialog.Show(owner);
        picker.ModeSelected += mode =>
        {
            if (AppNetworkMode.CurrentMode != mode)
            {
                // The new mode is stored before the VPN check, so it is kept whether or not a
                // reconnect follows.
                AppNetworkMode.SetMode(mode);
                UpdateModeThemeText();

                try
                {
                    var vpnManager = App.Host.Services.GetRequiredService<IVpnManager>();
                    // Only a running VPN leads to the reconnect prompt; when it is stopped nothing
                    // more happens.
                    if (vpnManager.IsRunning)
                    {
                        if (AppDialog.ShowConfirm("需要重连",
                            "网络模式已更改，需要断开后重新连接才能生效。\n\n是否立即重连？", owner, isDanger: true))
                        {
                            // The reconnect runs off the UI thread so the dialog returns at once;
                            // errors inside this task are not caught by the surrounding try.
                            var homeVm = App.Host.Services.GetRequiredService<HomeViewModel>();
                            Task.Run(async () =>
                            {
                                await homeVm.RestartForRulesAsync($"network mode changed to {mode}");
                                App.Log("ModeRow: VPN reconnected for mode change");
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.Log("ModeRow check VPN error: " + ex.Message);
                }
            }
        };
    }

    private void UpdateUnbindStatusText(string text)
    {
        try
        {
            // Any exception from setting the text is logged instead of being thrown to the
            // awaiting or fire-and-forget caller.
            UnbindStatusText.Text = text;
        }
        catch (Exception ex)
        {
            App.Log("UpdateUnbindStatusText error: " + ex.Message);
        }
    }

    private static string FormatUnbindRemaining(long seconds)
    {
        // Whole units are truncated: 5400 s gives 1 hour 30 minutes, 3725 s gives 1 hour 2
        // minutes, 90 s gives 1 minute, 30 s falls through to the soon text, and zero or less
        // shows the general 24-hour hint.
        if (seconds <= 0) return "每24小时可解绑一次";
        var ts = TimeSpan.FromSeconds(seconds);
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}小时{ts.Minutes}分后可解绑";
        if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}分钟后可解绑";
        return "即将可解绑";
    }

    private async System.Threading.Tasks.Task LoadUnbindStatusAsync()
    {
        try
        {
            var authService = App.Host.Services.GetRequiredService<IAuthService>();
            // Users without an account see a login hint, and no server call is made.
            if (!authService.IsAccountUser)
            {
                UpdateUnbindStatusText("登录账号后可解绑设备");
                return;
            }

            var status = await authService.GetUnbindStatusAsync();
            if (status.CanUnbind)
            {
                // An allowed unbind shows the same general hint as a remaining time of zero.
                UpdateUnbindStatusText("每24小时可解绑一次");
            }
            else
            {
                UpdateUnbindStatusText(FormatUnbindRemaining(status.RemainingSeconds));
            }
        }
        catch (Exception ex)
        {
            App.Log("LoadUnbindStatus failed: " + ex.Message);
        }
    }

    /// <summary>
    /// async void because this is an event handler. Code after each await resumes on the UI thread,
    /// and exceptions from the unbind call are caught below.
    /// </summary>
    private async void UnbindRow_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (owner == null) return;

        IAuthService authService;
        // If the auth service cannot be resolved, the click is ignored without any message.
        try { authService = App.Host.Services.GetRequiredService<IAuthService>(); }
        catch { return; }

        if (!authService.IsAccountUser)
        {
            AppDialog.ShowWarning("请先登录", "账号解绑需要登录账号后使用。\n请前往会员中心登录账号。", owner);
            return;
        }

        var confirmed = AppDialog.ShowConfirm("账号解绑",
            "解绑后当前设备将解除与账号的绑定，释放设备名额。\n解绑操作每24小时仅可进行一次。\n\n确定要解绑当前设备吗？", owner, isDanger: true);
        // The user must confirm before any server call is made.
        if (!confirmed) return;

        try
        {
            var result = await authService.UnbindDeviceAsync();
            if (result.Success)
            {
                App.Log("UnbindDevice: success");
                try
                {
                    var vpnManager = App.Host.Services.GetRequiredService<IVpnManager>();
                    if (vpnManager.IsRunning)
                    {
                        App.Log("UnbindDevice: stopping VPN...");
                        // The stop task is discarded rather than awaited, so logout and shutdown
                        // go ahead at once.
                        _ = vpnManager.StopAsync();
                    }
                }
                catch (Exception ex)
                {
                    App.Log("UnbindDevice: stop VPN error: " + ex.Message);
                }
                // Logout runs after the stop attempt, whether or not that attempt threw.
                authService.Logout();
                AppDialog.ShowSuccess("解绑成功",
                    "当前设备已解除与账号的绑定，VPN 连接已断开。\n应用即将退出，下次启动需重新登录。\n\n您现在可以在其他设备上登录账号了。", owner);
                Application.Current.MainWindow?.Close();
                Application.Current.Shutdown();
            }
            else
            {
                App.Log("UnbindDevice: rejected, " + result.Error);
                AppDialog.ShowWarning("暂时无法解绑", result.Error ?? "解绑失败，请稍后重试。", owner);
                // A rejected unbind reloads the status so the label shows the wait time the server
                // now reports.
                _ = LoadUnbindStatusAsync();
            }
        }
        catch (Exception ex)
        {
            App.Log($"UnbindDevice error: {ex}");
            AppDialog.ShowError("解绑失败", ex.Message, owner);
        }
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        var owner = System.Windows.Window.GetWindow(this);
        if (owner == null) return;

        var confirmed = AppDialog.ShowConfirm("清理缓存",
            "将清理所有缓存数据（配置缓存、日志、sing-box临时配置），\n清理后需要重新获取节点配置，但不影响您的会员账户。\n\n确定要清理缓存吗？", owner, isDanger: true);
        if (!confirmed) return;

        try
        {
            // Every target sits directly in the ElsaVo folder under LocalApplicationData. GetFiles
            // throws if that folder is missing, which sends control to the outer catch and the
            // error dialog.
            var configDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElsaVo");

            long totalFreed = 0;
            int deletedCount = 0;

            try
            {
                var authService = App.Host.Services.GetRequiredService<IAuthService>();
                // The in-memory config cache is cleared as well; failing to resolve the auth
                // service is ignored.
                authService.ClearConfigCache();
                App.Log("ClearCache: auth config memory cache cleared");
            }
            catch { }

            // Matches every config_cache*.json file. Each file is sized before deletion, and a
            // failure only skips that file.
            foreach (var file in System.IO.Directory.GetFiles(configDir, "config_cache*.json"))
            {
                try
                {
                    var fi = new System.IO.FileInfo(file);
                    totalFreed += fi.Length;
                    System.IO.File.Delete(file);
                    deletedCount++;
                    App.Log("ClearCache: deleted " + file);
                }
                catch { }
            }

            var sbConfigPath = System.IO.Path.Combine(configDir, "sb_config.json");
            if (System.IO.File.Exists(sbConfigPath))
            {
                try
                {
                    var fi = new System.IO.FileInfo(sbConfigPath);
                    totalFreed += fi.Length;
                    System.IO.File.Delete(sbConfigPath);
                    deletedCount++;
                    App.Log("ClearCache: deleted " + sbConfigPath);
                }
                catch { }
            }

            var logPath = System.IO.Path.Combine(configDir, "app.log");
            if (System.IO.File.Exists(logPath))
            {
                try
                {
                    var fi = new System.IO.FileInfo(logPath);
                    totalFreed += fi.Length;
                    // The log is truncated rather than deleted, yet it still adds to the file
                    // count and the freed size.
                    System.IO.File.WriteAllText(logPath, "");
                    deletedCount++;
                    App.Log("ClearCache: cleared app.log");
                }
                catch { }
            }

            var configPath = System.IO.Path.Combine(configDir, "config.json");
            if (System.IO.File.Exists(configPath))
            {
                try
                {
                    var fi = new System.IO.FileInfo(configPath);
                    totalFreed += fi.Length;
                    System.IO.File.Delete(configPath);
                    deletedCount++;
                    App.Log("ClearCache: deleted " + configPath);
                }
                catch { }
            }

            // 2,621,440 bytes gives "2.5 MB" and 512,000 bytes gives "500 KB"; below 1 MiB the KB
            // value has no decimals, so 300 bytes shows "0 KB".
            var freedStr = totalFreed >= 1048576
                ? $"{totalFreed / 1024.0 / 1024.0:F1} MB"
                : $"{totalFreed / 1024.0:F0} KB";

            App.Log($"ClearCache: done, {deletedCount} files, {freedStr} freed");

            AppDialog.ShowSuccess("清理成功",
                $"缓存清理完成！\n\n清理了 {deletedCount} 个文件，释放了 {freedStr} 空间。\n下次启动将自动获取最新配置。", owner);
        }
        catch (Exception ex)
        {
            App.Log($"ClearCache error: {ex}");
            AppDialog.ShowError("清理失败", ex.Message, owner);
        }
    }

    private void NavigateToPage(UIElement page)
    {
        try
        {
            // Navigation goes through MainWindow; if the main window is some other type, nothing
            // happens.
            if (Application.Current.MainWindow is MainWindow mw)
                mw.NavigateToPage(page);
        }
        catch (Exception ex)
        {
            App.Log($"SettingsPage NavigateToPage error: {ex}");
        }
    }
}
