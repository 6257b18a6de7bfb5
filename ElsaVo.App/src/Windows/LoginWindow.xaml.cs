/*
 * Drives a sign-in dialog with three modes (login, registration and password reset) plus an
 * optional Google sign-in, all sent through IAuthService resolved from App.Host. Two flags,
 * _isLoginMode and _isForgotMode, pick the mode. Tab_Click and ForgotPw_Click set them, then
 * UpdateTabVisuals and UpdateFormVisibility redraw the form from them. Every account request
 * carries the current _captchaId with the typed image code, so LoadCaptchaAsync runs on load, on a
 * click of the image and after most requests to replace it. Success in login, registration or
 * Google sign-in sets DialogResult to true and closes the window; the close button sets it to
 * false.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ElsaVo.App.Controls;
using ElsaVo.Core.Auth;
using ElsaVo.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaVo.App.Windows;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Applied only when registering: 3 to 32 ASCII letters, digits or underscores, so "ab" or a
    /// name containing a space fails.
    /// </summary>
    private static readonly Regex UsernamePattern = new("^[a-zA-Z0-9_]{3,32}$", RegexOptions.Compiled);
    private static readonly Regex EmailPattern = new(@"^[A-Za-z0-9+_.-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$", RegexOptions.Compiled);
    private bool _isLoginMode = true;
    /// <summary>
    /// When set, this overrides _isLoginMode in every check; opening the reset form from login
    /// leaves _isLoginMode true underneath.
    /// </summary>
    private bool _isForgotMode;
    /// <summary>
    /// Id of the captcha image now shown, sent with the typed code in every account request; a null
    /// or empty id stops the request with an expired-captcha message.
    /// </summary>
    private string? _captchaId;
    /// <summary>
    /// Counts automatic reload attempts after a failed captcha fetch; with MaxCaptchaRetry at 2,
    /// one load makes at most three fetches.
    /// </summary>
    private int _captchaRetry;
    private const int MaxCaptchaRetry = 2;
    private const string GoogleBtnDefaultText = "使用 Google 账号继续";
    /// <summary>
    /// Stops a second Google flow from starting while one is still awaiting the browser or the
    /// server.
    /// </summary>
    private bool _googleFlowRunning;
    private System.Windows.Threading.DispatcherTimer? _emailCodeTimer;
    /// <summary>
    /// Seconds left before the email code may be requested again, counted down by _emailCodeTimer.
    /// </summary>
    private int _emailCodeRemaining;

    public LoginWindow()
    {
        InitializeComponent();
        // Two Loaded handlers are attached: this one fetches the first captcha, and the one below
        // sets up the Google button.
        Loaded += async (_, _) => await LoadCaptchaAsync();
        Closed += (_, _) =>
        {
            // Stops the resend countdown so its Tick handler no longer touches the buttons after
            // the window has closed.
            _emailCodeTimer?.Stop();
        };
        Loaded += (_, _) => InitGoogleButton();
    }

    private void InitGoogleButton()
    {
        try
        {
            // The Google button is shown only when the service resolves and reports IsConfigured;
            // any failure to resolve it hides the button instead of breaking the window.
            var svc = App.Host.Services.GetRequiredService<GoogleDesktopAuthService>();
            GoogleBtn.Visibility = svc.IsConfigured ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            GoogleBtn.Visibility = Visibility.Collapsed;
        }
    }

    private async void GoogleBtn_Click(object sender, RoutedEventArgs e)
    {
        // The flag and the disabled button together keep a double click from starting two browser
        // authorizations; finally restores both whatever the outcome.
        if (_googleFlowRunning) return;
        _googleFlowRunning = true;
        GoogleBtn.IsEnabled = false;
        SetGoogleBtnText("正在打开浏览器授权…");

        try
        {
            var googleService = App.Host.Services.GetRequiredService<GoogleDesktopAuthService>();
            var auth = App.Host.Services.GetRequiredService<IAuthService>();
            // Opens the browser authorization and returns an ID token and nonce, which are passed
            // unchanged to the account login below.
            var result = await googleService.AuthorizeAsync();

            SetGoogleBtnText("正在登录…");
            var success = await auth.LoginWithGoogleAsync(result.IdToken, result.Nonce);

            if (success)
            {
                DialogResult = true;
                Close();
            }
            else if (auth.LastErrorCode == "DEVICE_ALREADY_REGISTERED")
            {
                // A device already bound to an existing account gets its own message, telling the
                // user to log in with that account first and link Google from settings.
                SetGoogleBtnText(GoogleBtnDefaultText);
                ShowError("该设备已绑定虎啸账号。\n请先用原账号登录，再到设置里绑定 Google 账号。");
            }
            else
            {
                SetGoogleBtnText(GoogleBtnDefaultText);
                ShowError(auth.LastError ?? "Google 登录失败，请稍后重试");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from either step, including the browser authorization, end as an error
            // dialog with the button text reset.
            SetGoogleBtnText(GoogleBtnDefaultText);
            ShowError(ex.Message);
        }
        finally
        {
            _googleFlowRunning = false;
            GoogleBtn.IsEnabled = true;
        }
    }

    private void SetGoogleBtnText(string text)
    {
        try
        {
            // ApplyTemplate makes sure the template's parts exist before FindName searches it; if
            // the TextBlock is missing or anything throws, the text is simply left as it was.
            GoogleBtn.ApplyTemplate();
            if (GoogleBtn.Template.FindName("GoogleBtnText", GoogleBtn) is System.Windows.Controls.TextBlock tb)
                tb.Text = text;
        }
        catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // Each tab button carries its mode in Tag: "login" selects login and any other string
        // selects registration. Clicking either tab also leaves the reset form.
        if (sender is System.Windows.Controls.Button btn && btn.Tag is string tag)
        {
            _isLoginMode = tag == "login";
            _isForgotMode = false;
            UpdateTabVisuals();
            UpdateFormVisibility();
        }
    }

    private void UpdateTabVisuals()
    {
        LoginTab.FontWeight = _isLoginMode ? FontWeights.SemiBold : FontWeights.Normal;
        LoginTab.Foreground = _isLoginMode
            ? (System.Windows.Media.Brush)FindResource("PrimaryBrush")
            : (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

        // Register highlighting needs both flags false, so the reset form never highlights it.
        RegisterTab.FontWeight = (!_isLoginMode && !_isForgotMode) ? FontWeights.SemiBold : FontWeights.Normal;
        RegisterTab.Foreground = (!_isLoginMode && !_isForgotMode)
            ? (System.Windows.Media.Brush)FindResource("PrimaryBrush")
            : (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

        // The indicator sits under the login tab for login and reset, and moves right with a
        // 16-unit left margin for registration.
        TabIndicator.HorizontalAlignment = (_isLoginMode || _isForgotMode) ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right;
        TabIndicator.Margin = (_isLoginMode || _isForgotMode) ? new Thickness(0, 4, 0, 0) : new Thickness(16, 4, 0, 0);
    }

    private void UpdateFormVisibility()
    {
        // Reset mode reuses the extra-fields panel but shows only the reset-code field inside it.
        // The password box stays visible and takes the new password, and the register tab is
        // hidden so the user returns through the login tab.
        if (_isForgotMode)
        {
            SubtitleText.Text = "找回密码：先获取邮箱验证码，再设置新密码";
            ExtraFieldsPanel.Visibility = Visibility.Visible;
            ConfirmPwBorder.Visibility = Visibility.Collapsed;
            EmailBorder.Visibility = Visibility.Collapsed;
            EmailCodeBorder.Visibility = Visibility.Collapsed;
            ResetCodeBorder.Visibility = Visibility.Visible;
            ForgotPwLink.Visibility = Visibility.Collapsed;
            ActionBtn.Content = "重置密码";
            RegisterTab.Visibility = Visibility.Collapsed;
        }
        else
        {
            RegisterTab.Visibility = Visibility.Visible;
            ResetCodeBorder.Visibility = Visibility.Collapsed;
            // The email-code row is shown only for registration.
            EmailCodeBorder.Visibility = _isLoginMode ? Visibility.Collapsed : Visibility.Visible;
            if (_isLoginMode)
            {
                SubtitleText.Text = "欢迎回来，请登录您的账号";
                ExtraFieldsPanel.Visibility = Visibility.Collapsed;
                ForgotPwLink.Visibility = Visibility.Visible;
                ActionBtn.Content = "登录";
            }
            else
            {
                SubtitleText.Text = "创建新账号，开始体验";
                ExtraFieldsPanel.Visibility = Visibility.Visible;
                ConfirmPwBorder.Visibility = Visibility.Visible;
                EmailBorder.Visibility = Visibility.Visible;
                ForgotPwLink.Visibility = Visibility.Collapsed;
                ActionBtn.Content = "注册";
            }
        }
    }

    private void ForgotPw_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // _isLoginMode is left as it was; reset mode takes priority in both update methods.
        _isForgotMode = true;
        UpdateTabVisuals();
        UpdateFormVisibility();
    }

    private async void SendResetCode_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var captchaCode = CaptchaBox.Text.Trim();

        // A reset code is requested by username, not email, and still needs the image captcha.
        if (string.IsNullOrEmpty(username)) { ShowError("请输入用户名"); return; }
        if (string.IsNullOrEmpty(_captchaId)) { ShowError("验证码已过期，请点击刷新"); return; }
        if (string.IsNullOrEmpty(captchaCode)) { ShowError("请输入验证码"); return; }

        SendResetCodeBtn.IsEnabled = false;
        var originalContent = SendResetCodeBtn.Content;
        SendResetCodeBtn.Content = "发送中…";

        try
        {
            var auth = App.Host.Services.GetRequiredService<IAuthService>();
            var result = await auth.RequestPasswordResetAsync(username, _captchaId, captchaCode);
            // Message precedence: the server's message if non-empty, then auth.LastError, then a
            // default chosen by Sent.
            var message = !string.IsNullOrEmpty(result.Message) ? result.Message : auth.LastError ?? (result.Sent ? "重置验证码已发送" : "验证码发送失败");
            if (result.Sent)
                AppDialog.ShowSuccess("已发送", message, this);
            else
                AppDialog.ShowError("提示", message, this);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // Whether the request succeeds or fails, the button is restored, the typed image code
            // cleared and a new captcha fetched before another request can be made.
            SendResetCodeBtn.Content = originalContent;
            SendResetCodeBtn.IsEnabled = true;
            CaptchaBox.Clear();
            await LoadCaptchaAsync();
        }
    }

    private async void SendEmailCode_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        var captchaCode = CaptchaBox.Text.Trim();

        if (string.IsNullOrEmpty(email)) { ShowError("请输入邮箱，注册需要完成邮箱验证"); return; }
        if (!EmailPattern.IsMatch(email)) { ShowError("邮箱格式不正确"); return; }
        if (string.IsNullOrEmpty(_captchaId)) { ShowError("验证码已过期，请点击刷新"); return; }
        if (string.IsNullOrEmpty(captchaCode)) { ShowError("请输入图形验证码"); return; }

        SendEmailCodeBtn.IsEnabled = false;
        SendEmailCodeBtn.Content = "发送中…";
        // Records success so finally can start the 60-second lockout instead of re-enabling the
        // button.
        var sent = false;

        try
        {
            var auth = App.Host.Services.GetRequiredService<IAuthService>();
            var result = await auth.RequestRegisterEmailCodeAsync(email, _captchaId, captchaCode);
            var message = !string.IsNullOrEmpty(result.Message) ? result.Message : auth.LastError ?? (result.Sent ? "邮箱验证码已发送" : "验证码发送失败");
            if (result.Sent)
            {
                sent = true;
                AppDialog.ShowSuccess("已发送", message, this);
            }
            else
            {
                AppDialog.ShowError("提示", message, this);
            }
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // The captcha is reloaded before the countdown starts; on failure the button returns
            // to its idle text at once.
            CaptchaBox.Clear();
            await LoadCaptchaAsync();
            if (sent)
                StartEmailCodeCountdown();
            else
            {
                SendEmailCodeBtn.Content = "获取验证码";
                SendEmailCodeBtn.IsEnabled = true;
            }
        }
    }

    private void StartEmailCodeCountdown()
    {
        // Any earlier timer is stopped first so two timers never decrement the same counter.
        _emailCodeTimer?.Stop();
        _emailCodeRemaining = 60;
        SendEmailCodeBtn.IsEnabled = false;
        SendEmailCodeBtn.Content = $"重新获取({_emailCodeRemaining})";

        _emailCodeTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _emailCodeTimer.Tick += (_, _) =>
        {
            // Starting at 60, the label reads 59, 58 … 1; the sixtieth tick reaches 0, stops the
            // timer and re-enables the button.
            _emailCodeRemaining--;
            if (_emailCodeRemaining <= 0)
            {
                _emailCodeTimer?.Stop();
                SendEmailCodeBtn.Content = "获取验证码";
                SendEmailCodeBtn.IsEnabled = true;
                return;
            }
            SendEmailCodeBtn.Content = $"重新获取({_emailCodeRemaining})";
        };
        _emailCodeTimer.Start();
    }

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;
        var captchaCode = CaptchaBox.Text.Trim();

        if (string.IsNullOrEmpty(username)) { ShowError("请输入用户名"); return; }
        // Checks run in this order and stop at the first failure. The username pattern applies
        // only to registration, while the six-character minimum applies in every mode, including
        // the new password when resetting.
        if (!_isLoginMode && !_isForgotMode && !UsernamePattern.IsMatch(username)) { ShowError("用户名需为3-32位字母、数字或下划线"); return; }
        if (password.Length < 6) { ShowError("密码至少6位"); return; }
        if (string.IsNullOrEmpty(captchaCode)) { ShowError("请输入验证码"); return; }
        if (string.IsNullOrEmpty(_captchaId)) { ShowError("验证码已过期，请点击刷新"); return; }

        ActionBtn.IsEnabled = false;
        ActionBtn.Content = "处理中...";

        try
        {
            var auth = App.Host.Services.GetRequiredService<IAuthService>();

            if (_isForgotMode)
            {
                var resetCode = ResetCodeBox.Text.Trim();
                // Returning here still runs finally, which re-enables the button.
                if (string.IsNullOrEmpty(resetCode)) { ShowError("请先点击“获取验证码”，并填写邮箱收到的重置验证码"); return; }
                // The reset call sends the username, emailed code, new password and image captcha
                // together.
                var success = await auth.ForgotPasswordAsync(username, resetCode, password, _captchaId, captchaCode);
                if (success)
                {
                    AppDialog.ShowSuccess("成功", "密码重置成功，请使用新密码登录", this);
                    // After a reset the form switches back to login with the password, codes and
                    // captcha cleared, and the username kept for the next login.
                    _isForgotMode = false;
                    _isLoginMode = true;
                    UpdateTabVisuals();
                    UpdateFormVisibility();
                    PasswordBox.Clear();
                    ResetCodeBox.Clear();
                    CaptchaBox.Clear();
                    await LoadCaptchaAsync();
                }
                else
                {
                    ShowError(auth.LastError ?? "密码重置失败，请稍后重试");
                    await LoadCaptchaAsync();
                }
            }
            else if (_isLoginMode)
            {
                var success = await auth.LoginAccountAsync(username, password, _captchaId, captchaCode);
                if (success)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError(auth.LastError ?? "登录失败，请检查用户名和密码");
                    await LoadCaptchaAsync();
                }
            }
            else // register
            {
                var confirmPw = ConfirmPwBox.Password;
                // Registration-only checks run inside the try after the button was disabled, so
                // each one restores it before returning; finally then sets the same state again.
                if (password != confirmPw) { ShowError("两次密码不一致"); ActionBtn.IsEnabled = true; ActionBtn.Content = "注册"; return; }
                var email = EmailBox.Text.Trim();
                if (string.IsNullOrEmpty(email)) { ShowError("请输入邮箱，注册需要完成邮箱验证"); ActionBtn.IsEnabled = true; ActionBtn.Content = "注册"; return; }
                if (!EmailPattern.IsMatch(email)) { ShowError("邮箱格式不正确"); ActionBtn.IsEnabled = true; ActionBtn.Content = "注册"; return; }
                var emailCode = EmailCodeBox.Text.Trim();
                if (string.IsNullOrEmpty(emailCode)) { ShowError("请先点击“获取验证码”，并填写邮箱收到的验证码"); ActionBtn.IsEnabled = true; ActionBtn.Content = "注册"; return; }
                // Only the length is checked: "12345" or "1234567" fail, and any six characters
                // pass.
                if (emailCode.Length != 6) { ShowError("邮箱验证码为 6 位数字"); ActionBtn.IsEnabled = true; ActionBtn.Content = "注册"; return; }

                var success = await auth.RegisterAccountAsync(username, password, email, emailCode, _captchaId, captchaCode);
                if (success)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError(auth.LastError ?? "注册失败，请稍后重试");
                    await LoadCaptchaAsync();
                }
            }
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            await LoadCaptchaAsync();
        }
        finally
        {
            ActionBtn.IsEnabled = true;
            // The label is recomputed from the flags because a reset success may have switched the
            // form to login mode.
            ActionBtn.Content = _isForgotMode ? "重置密码" : (_isLoginMode ? "登录" : "注册");
        }
    }

    private async void CaptchaImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A manual click resets the retry budget so the reload gets its full automatic retries.
        _captchaRetry = 0;
        await LoadCaptchaAsync();
    }

    private async Task LoadCaptchaAsync(bool autoRetry = true)
    {
        try
        {
            // Shows a grey loading panel in place of the image until the fetch finishes.
            SetCaptchaStatus("验证码加载中…", "#F6F7F9", "#9A9EA8");
            var api = App.Host.Services.GetRequiredService<IVpnApiClient>();
            var result = await api.GetCaptchaAsync();
            _captchaId = result.CaptchaId;

            var base64 = result.Base64Image;
            // Strips a data-URI prefix such as "data:image/png;base64," by keeping only what
            // follows the first comma; plain base64 has no comma and is used as is.
            if (base64.Contains(',')) base64 = base64[(base64.IndexOf(',')+1)..];

            var bytes = Convert.FromBase64String(base64);
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = stream;
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed when
            // the method returns without blanking the image.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            CaptchaImage.Source = bitmap;
            _captchaRetry = 0;
            SetCaptchaLoaded();
        }
        catch (Exception ex)
        {
            CaptchaImage.Source = null;
            // Retries with growing delays: the first failure waits 1 s (retry 1), the second waits
            // 2 s (retry 2), and the third gives up because 2 is not below MaxCaptchaRetry. The
            // recursive call uses autoRetry's default of true.
            if (autoRetry && _captchaRetry < MaxCaptchaRetry)
            {
                _captchaRetry++;
                await Task.Delay(1000 * _captchaRetry);
                // No retry happens if the window was closed or hidden during the delay.
                if (!IsLoaded || !IsVisible) return;
                await LoadCaptchaAsync();
                return;
            }

            // Resetting the counter lets a later reload retry again. The error panel names a
            // blocked network separately, and the tooltip carries the exception text.
            _captchaRetry = 0;
            SetCaptchaStatus(
                ex is ElsaVo.Core.Api.NetworkBlockedException ? "网络被拦截，点击重试" : "加载失败，点击重试",
                "#FEECEC", "#D6433B");
            CaptchaImage.ToolTip = "验证码加载失败：" + ex.Message;
        }
    }

    private void SetCaptchaLoaded()
    {
        CaptchaImage.Visibility = Visibility.Visible;
        CaptchaStatusBorder.Visibility = Visibility.Collapsed;
        CaptchaStatusText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Hides the image and shows the status panel in its place, with colors given as hex strings
    /// such as "#FEECEC"; SetCaptchaLoaded does the reverse.
    /// </summary>
    private void SetCaptchaStatus(string text, string bg, string fg)
    {
        CaptchaImage.Visibility = Visibility.Collapsed;
        CaptchaStatusBorder.Visibility = Visibility.Visible;
        CaptchaStatusText.Visibility = Visibility.Visible;
        CaptchaStatusText.Text = text;
        CaptchaStatusBorder.Background = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bg));
        CaptchaStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fg));
    }

    /// <summary>
    /// Inline validation and request errors all go through the shared dialog, with this window as
    /// owner.
    /// </summary>
    private void ShowError(string message)
    {
        AppDialog.ShowError("提示", message, this);
    }
}
