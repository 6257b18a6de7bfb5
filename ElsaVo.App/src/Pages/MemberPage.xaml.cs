/*
 * Runs the member page. On first load it resolves a MemberViewModel from the host's service
 * container and sets it as the DataContext. It turns the view model's IsLoading and RefreshResult
 * notifications into a spinning refresh animation and a two-second toast. It fills the account
 * card from IAuthService and shows a Google binding row whose status text is cached in a static
 * field, so it survives across page instances. Clicking that row re-queries the status and runs
 * either a bind flow or an unbind flow, then reloads the row when the flow ends. Logout stops a
 * running VPN, clears the session and shuts the application down.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ElsaVo.Core.Interfaces;
using ElsaVo.App.ViewModels;
using System.Windows.Media.Animation;
using ElsaVo.App.Controls;
using ElsaVo.App.Windows;
using ElsaVo.Core.Auth;
using ElsaVo.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaVo.App.Pages;

public partial class MemberPage : UserControl
{
    /// <summary>
    /// This field also serves as the once-only guard: OnLoaded returns early once it is set, so
    /// loading the control again keeps the same view model and toast timer.
    /// </summary>
    private MemberViewModel? _vm;
    private Storyboard? _spinStoryboard;
    private System.Windows.Threading.DispatcherTimer? _toastTimer;
    private GoogleDesktopAuthService? _googleAuth;
    private GoogleStatusResponse? _googleStatus;
    /// <summary>
    /// This is true only while GoogleRow_Click is running a bind or unbind flow, so clicks that
    /// arrive during its dialogs or awaits are ignored.
    /// </summary>
    private bool _googleFlowRunning;
    /// <summary>
    /// It is static so that a newly created page can show the last known Google status straight
    /// away, before its own query finishes.
    /// </summary>
    private static string? _lastGoogleStatusText;
    /// <summary>
    /// This holds text that UpdateGoogleStatusText could not apply because the row's template part
    /// was not found yet; the row's Loaded handler applies it later.
    /// </summary>
    private string? _pendingGoogleStatusText;

    public MemberPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Status text can arrive before the row's template exists. Once the row loads, any pending
        // text is applied again through a dispatcher call rather than inline.
        GoogleRowBtn.Loaded += (_, _) =>
        {
            if (_pendingGoogleStatusText != null)
            {
                var pending = _pendingGoogleStatusText;
                // The field is cleared before the retry; UpdateGoogleStatusText sets it again if
                // the template part still cannot be found.
                _pendingGoogleStatusText = null;
                Dispatcher.BeginInvoke(() => UpdateGoogleStatusText(pending));
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_vm != null) return;
        try
        {
            _vm = App.Host.Services.GetRequiredService<MemberViewModel>();
            DataContext = _vm;
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.EnsureLoaded();
            _spinStoryboard = (Storyboard)FindResource("SpinRefresh");

            // The timer is created once and started by ShowToast. Its tick hides the toast and
            // stops the timer, so each toast disappears after two seconds.
            _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _toastTimer.Tick += (_, _) =>
            {
                ToastPanel.Visibility = Visibility.Collapsed;
                _toastTimer.Stop();
            };

            UpdateAccountCard();
            // The call is fire-and-forget. Query failures are caught and logged inside
            // LoadGoogleStatusAsync, so loading continues without waiting for the network.
            _ = LoadGoogleStatusAsync();
            App.Log("MemberPage loaded OK");
        }
        catch (Exception ex)
        {
            // Any failure while resolving services or resources is only logged, and the page keeps
            // whatever state was set before the exception.
            App.Log($"MemberPage error: {ex}");
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // This unsubscribes so that the view model, which outlives the page, stops calling into
        // the unloaded control.
        if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
        StopSpin();
        _toastTimer?.Stop();
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Both reactions are posted to the dispatcher and re-read the view model's current value
        // there, instead of relying on the state at the moment the event was raised.
        if (e.PropertyName == "IsLoading")
        {
            Dispatcher.BeginInvoke(() => { if (_vm?.IsLoading == true) StartSpin(); else StopSpin(); });
        }
        if (e.PropertyName == "RefreshResult")
        {
            Dispatcher.BeginInvoke(() =>
            {
                var msg = _vm?.RefreshResult ?? "";
                // An empty or null refresh result produces no toast.
                if (!string.IsNullOrEmpty(msg)) ShowToast(msg);
            });
        }
    }

    private void StartSpin()
    {
        // Animation exceptions are swallowed so that a missing or failing storyboard cannot break
        // the property-change handling.
        try { _spinStoryboard?.Begin(); } catch { }
    }

    private void StopSpin()
    {
        try { _spinStoryboard?.Stop(); } catch { }
    }

    private void BackBtn_Click(object sender, RoutedEventArgs e)
    {
        (Application.Current.MainWindow as MainWindow)?.NavigateToPage(new SettingsPage());
    }

    private void ShowToast(string message)
    {
        ToastText.Text = message;
        ToastPanel.Visibility = Visibility.Visible;
        // Every call restarts the fade from 0 to 1 over 200 ms, even if a toast is already
        // visible.
        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
        ToastPanel.BeginAnimation(OpacityProperty, fadeIn);
        _toastTimer?.Start();
    }

    private void UpdateAccountCard()
    {
        try
        {
            var auth = App.Host.Services.GetRequiredService<IAuthService>();
            // IsAccountUser picks the layout. A signed-in user sees the name, the UID and the
            // account actions; otherwise the page shows a placeholder and the login button.
            if (auth.IsAccountUser)
            {
                AccountName.Text = auth.Username ?? "";
                AccountUid.Text = "UID: " + auth.Uid;
                LoginBtn.Visibility = Visibility.Collapsed;
                AccountActionsPanel.Visibility = Visibility.Visible;
            }
            else
            {
                AccountName.Text = "未登录";
                AccountUid.Text = "";
                LoginBtn.Visibility = Visibility.Visible;
                AccountActionsPanel.Visibility = Visibility.Collapsed;
            }
        }
        catch { }
    }

    private async Task LoadGoogleStatusAsync()
    {
        // The cached text from any earlier page instance is shown first, while the fresh query is
        // still running.
        if (!string.IsNullOrEmpty(_lastGoogleStatusText))
            UpdateGoogleStatusText(_lastGoogleStatusText);

        try { _googleAuth = App.Host.Services.GetRequiredService<GoogleDesktopAuthService>(); }
        catch { _googleAuth = null; }
        // If the Google service is missing or unconfigured, the row and its divider are hidden and
        // no query is made.
        if (_googleAuth == null || !_googleAuth.IsConfigured)
        {
            GoogleRowBtn.Visibility = Visibility.Collapsed;
            GoogleBeforeDivider.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            var auth = App.Host.Services.GetRequiredService<IAuthService>();
            // A user who is not signed in triggers no server call; the cached text is replaced
            // with a sign-in hint.
            if (!auth.IsAccountUser)
            {
                _lastGoogleStatusText = "登录账号后可管理";
                ShowGoogleRow(_lastGoogleStatusText);
                return;
            }

            _googleStatus = await auth.GetGoogleStatusAsync();
            _lastGoogleStatusText = FormatGoogleStatus(_googleStatus);
            ShowGoogleRow(_lastGoogleStatusText);
        }
        catch (Exception ex)
        {
            App.Log("LoadGoogleStatus failed: " + ex.Message);
            // The error text is not stored in _lastGoogleStatusText, so later pages still start
            // from the last successful status.
            ShowGoogleRow("绑定状态获取失败，点击重试");
        }
    }

    private void ShowGoogleRow(string statusText)
    {
        GoogleRowBtn.Visibility = Visibility.Visible;
        GoogleBeforeDivider.Visibility = Visibility.Visible;
        UpdateGoogleStatusText(statusText);
    }

    private static string FormatGoogleStatus(GoogleStatusResponse status)
    {
        // The text is chosen from two fields. If Bound is false, it is the unbound text. If Bound
        // is true and EmailMasked is "a***@x", it is the bound prefix plus "a***@x". If Bound is
        // true and EmailMasked is empty, it is the generic bound text.
        if (!status.Bound) return "未绑定";
        if (!string.IsNullOrEmpty(status.EmailMasked))
            return "已绑定 " + status.EmailMasked;
        return "已绑定 Google 账号";
    }

    private void UpdateGoogleStatusText(string text)
    {
        try
        {
            if (GoogleRowBtn == null) return;
            // The text is marked pending before the lookup and stays pending only when the named
            // TextBlock is not found, so the row's Loaded handler can retry it.
            _pendingGoogleStatusText = text;
            // ApplyTemplate forces the control template to be built, so that FindName can locate
            // the TextBlock inside it.
            GoogleRowBtn.ApplyTemplate();
            if (GoogleRowBtn.Template?.FindName("GoogleStatusText", GoogleRowBtn) is TextBlock tb)
            {
                tb.Text = text;
                _pendingGoogleStatusText = null;
            }
        }
        catch (Exception ex) { App.Log("UpdateGoogleStatusText error: " + ex.Message); }
    }

    private async void GoogleRow_Click(object sender, RoutedEventArgs e)
    {
        // A host window is needed to own the dialogs. The click is ignored while a flow is
        // running, when the Google service is unusable, or when the auth service cannot be
        // resolved.
        var owner = Window.GetWindow(this);
        if (owner == null || _googleFlowRunning) return;
        if (_googleAuth == null || !_googleAuth.IsConfigured) return;
        IAuthService auth;
        try { auth = App.Host.Services.GetRequiredService<IAuthService>(); }
        catch { return; }

        if (!auth.IsAccountUser)
        {
            AppDialog.ShowWarning("请先登录", "登录账号后才能管理 Google 绑定。", owner);
            return;
        }

        _googleFlowRunning = true;
        try
        {
            GoogleStatusResponse status;
            try
            {
                // The status is fetched again instead of reusing _googleStatus, so the choice
                // between binding and unbinding follows the server's current state.
                status = await auth.GetGoogleStatusAsync();
            }
            catch (Exception ex)
            {
                AppDialog.ShowError("查询失败", ex.Message, owner);
                return;
            }

            _googleStatus = status;
            UpdateGoogleStatusText(FormatGoogleStatus(status));

            if (!status.Bound)
            {
                await BindGoogleFlowAsync(auth, status, owner);
            }
            else
            {
                await UnbindGoogleFlowAsync(auth, status, owner);
            }
        }
        finally
        {
            // This runs after every exit once the flag has been set, whether by success, cancel or
            // error. It clears the flag and refreshes the row text.
            _googleFlowRunning = false;
            _ = LoadGoogleStatusAsync();
        }
    }

    private async Task BindGoogleFlowAsync(IAuthService auth, GoogleStatusResponse status, Window owner)
    {
        // Cancelling this confirmation ends the flow before the browser is opened.
        if (!AppDialog.ShowConfirm("绑定 Google 账号",
                "将打开浏览器完成 Google 授权。\n绑定后该 Google 账号可登录当前账号，\n会员、流量与设备不受影响。",
                owner, isDanger: true))
            return;

        GoogleDesktopAuthResult result;
        try
        {
            // GoogleRow_Click has already checked that _googleAuth is set and configured before
            // calling this method.
            result = await _googleAuth!.AuthorizeAsync();
        }
        catch (Exception ex)
        {
            AppDialog.ShowError("Google 授权失败", ex.Message, owner);
            return;
        }

        string? password = null;
        // A password is requested only when the account has one. Cancelling the prompt ends the
        // flow after the browser authorization has succeeded, and the obtained token is not used.
        if (status.HasPassword)
        {
            password = PromptPassword(owner, "验证账号密码", "绑定 Google 需要验证当前账号密码");
            if (password == null) return;
        }

        try
        {
            var resp = await auth.BindGoogleAsync(result.IdToken, password);
            // If the response carries no Google part, email is null and the success message is
            // shown with an empty gap.
            var email = resp.Google?.EmailMasked;
            AppDialog.ShowSuccess("绑定成功", $"Google 账号 {email} 已绑定到当前账号。", owner);
        }
        catch (Exception ex)
        {
            AppDialog.ShowError("绑定失败", ex.Message, owner);
        }
    }

    private async Task UnbindGoogleFlowAsync(IAuthService auth, GoogleStatusResponse status, Window owner)
    {
        if (!AppDialog.ShowConfirm("解绑 Google 账号",
                "解绑后该 Google 账号将无法登录当前账号。\n会员、流量与节点权限不受影响。\n\n确定要解绑吗？",
                owner, isDanger: true))
            return;

        // The unbind call takes only a password, so an account without one is stopped here with a
        // warning.
        if (!status.HasPassword)
        {
            AppDialog.ShowWarning("请先设置密码", "当前账号未设置密码，请先在此设置密码后再解绑 Google。", owner);
            return;
        }

        var password = PromptPassword(owner, "验证账号密码", "解绑 Google 需要验证当前账号密码");
        if (password == null) return;

        try
        {
            await auth.UnbindGoogleAsync(password);
            AppDialog.ShowSuccess("解绑成功", "Google 账号已从当前账号解绑。", owner);
        }
        catch (Exception ex)
        {
            AppDialog.ShowError("解绑失败", ex.Message, owner);
        }
    }

    private static string? PromptPassword(Window owner, string title, string hint)
    {
        var dlg = new PasswordPromptWindow(title, hint) { Owner = owner };
        // Any dialog result other than true, including closing the window, counts as cancel and
        // returns null.
        if (dlg.ShowDialog() != true) return null;
        return dlg.Password;
    }

    private void Login_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (owner == null) return;

        try
        {
            var auth = App.Host.Services.GetRequiredService<IAuthService>();
            var login = new LoginWindow { Owner = owner };
            login.ShowDialog();

            // Success is judged by IsAccountUser after the modal dialog closes, not by the
            // dialog's result; closing without signing in leaves the page unchanged.
            if (auth.IsAccountUser)
            {
                UpdateAccountCard();
                _ = LoadGoogleStatusAsync();
                _vm?.EnsureLoaded();
                try
                {
                    var homeVm = App.Host.Services.GetRequiredService<ElsaVo.App.ViewModels.HomeViewModel>();
                    // This is called without awaiting, so the navigation below starts while
                    // reinitialization is still in progress.
                    homeVm.ReinitializeAfterLoginAsync();
                }
                catch (Exception ex) { App.Log("MemberPage Login: reinit HomeVM error: " + ex.Message); }
                // Navigate to home page after login + reinit has started
                NavigateToPage(new HomePage(App.Host.Services.GetRequiredService<ElsaVo.App.ViewModels.HomeViewModel>()));
            }
        }
        catch (Exception ex)
        {
            App.Log($"MemberPage Login_Click error: {ex}");
        }
    }

    private void ChangePw_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (owner == null) return;
        HandleChangePassword(owner);
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (owner == null) return;
        HandleLogout(owner);
    }

    private void HandleChangePassword(Window owner)
    {
        var pwDialog = new ChangePasswordWindow();
        pwDialog.Owner = owner;
        if (pwDialog.ShowDialog() != true) return;

        var oldPw = pwDialog.OldPassword;
        var newPw = pwDialog.NewPassword;

        // The change runs on a thread-pool task. Results are posted back through the dispatcher
        // because the dialogs belong on the UI thread. A false result and an exception both end in
        // an error dialog, with different messages.
        _ = Task.Run(async () =>
        {
            try
            {
                var auth = App.Host.Services.GetRequiredService<IAuthService>();
                var success = await auth.ChangePasswordAsync(oldPw, newPw);
                Dispatcher.BeginInvoke(() =>
                {
                    if (success) AppDialog.ShowSuccess("成功", "密码修改成功", owner);
                    else AppDialog.ShowError("失败", "密码修改失败，请检查旧密码", owner);
                });
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(() => AppDialog.ShowError("失败", ex.Message, owner));
            }
        });
    }

    private async void HandleLogout(Window owner)
    {
        if (!AppDialog.ShowConfirm("退出登录", "确定要退出当前账号吗？\n退出后将断开VPN连接并关闭应用，下次启动需重新登录。", owner, isDanger: true))
            return;
        try
        {
            var auth = App.Host.Services.GetRequiredService<IAuthService>();

            // Stop VPN if running
            try
            {
                var vpnManager = App.Host.Services.GetRequiredService<ElsaVo.Core.Interfaces.IVpnManager>();
                // The VPN is stopped only if it is running. A failure while stopping is logged and
                // the logout still goes ahead.
                if (vpnManager.IsRunning)
                {
                    App.Log("Logout: stopping VPN...");
                    // Awaited, so the tunnel is down before the app shuts down.
                    await vpnManager.StopAsync();
                }
            }
            catch (Exception ex) { App.Log("Logout: stop VPN error: " + ex.Message); }

            // The order is fixed: clear the session, refresh the card, close the main window, then
            // shut down the application.
            auth.Logout();
            UpdateAccountCard();
            System.Windows.Application.Current.MainWindow?.Close();
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            App.Log($"MemberPage HandleLogout error: {ex}");
            AppDialog.ShowError("失败", ex.Message, owner);
        }
    }

    private void NavigateToPage(UIElement page)
    {
        try { (Application.Current.MainWindow as MainWindow)?.NavigateToPage(page); }
        catch (Exception ex) { App.Log($"MemberPage NavigateToPage error: {ex}"); }
    }

    private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        await _vm.RefreshCommand.ExecuteAsync(null);
    }

    private async void ActivateBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        var btn = sender as Button;
        // The input is trimmed, so whitespace-only input shows a toast and never reaches the view
        // model.
        var code = ActivationInput.Text.Trim();
        if (string.IsNullOrEmpty(code))
        {
            ShowToast("请输入激活码");
            return;
        }
        _vm.ActivationCode = code;
        // The button is disabled during activation and re-enabled in the finally block, even if
        // the command throws.
        if (btn != null) btn.IsEnabled = false;
        try { await _vm.ActivateCommand.ExecuteAsync(null); }
        finally { if (btn != null) btn.IsEnabled = true; }
    }
}
