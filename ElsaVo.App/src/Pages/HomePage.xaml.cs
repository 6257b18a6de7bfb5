/*
 * Keeps the home screen's connect button, header shield and notification area in step with a
 * HomeViewModel that is shared with the node list page. Changes to the view model's connection
 * state or status text, and theme changes, all end in UpdateConnectVisualState. That method reads
 * VisualKind and the current theme, repaints every layer of the button, and picks which
 * storyboards run. A non-blank ban message is shown in an error dialog once for each distinct
 * text. Click handlers open the node list, toggle the connection through the view model's command,
 * or show the current notification.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ElsaVo.App.Pages;

public partial class HomePage : UserControl
{
    private readonly ViewModels.HomeViewModel _vm;

    public HomePage(ViewModels.HomeViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = _vm;
        // Unloaded detaches this handler, and Loaded removes it and adds it again, so there is
        // exactly one subscription while the page is shown.
        _vm.PropertyChanged += OnVmPropertyChanged;
        // Repaint on load so the button reflects a state or theme change that arrived before the
        // page was shown, and attach again what an unload detached (removed first, so the first
        // load does not attach twice).
        Loaded += (_, _) =>
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.PropertyChanged += OnVmPropertyChanged;
            AppTheme.ThemeChanged -= UpdateConnectVisualState;
            AppTheme.ThemeChanged += UpdateConnectVisualState;
            UpdateConnectVisualState();
        };
        Unloaded += (_, _) => { _vm.PropertyChanged -= OnVmPropertyChanged; AppTheme.ThemeChanged -= UpdateConnectVisualState; };
        // Loaded removes this subscription before adding it again, so attaching it here as well
        // never leaves two handlers on the first load.
        AppTheme.ThemeChanged += UpdateConnectVisualState;
    }

    /// <summary>
    /// Logs the call, then repaints from the view model's current state. It changes nothing in the
    /// view model.
    /// </summary>
    internal void RefreshConnectVisual()
    {
        App.Log("HomePage: RefreshConnectVisual called from MainWindow");
        UpdateConnectVisualState();
    }

    /// <summary>
    /// Holds the last ban text put in a dialog, so the same text raised again shows no second
    /// dialog. It starts empty, and blank texts are skipped before this is compared, so the first
    /// real message always counts as new.
    /// </summary>
    private string _lastShownBanMessage = "";

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ViewModels.HomeViewModel.VisualKind) or nameof(ViewModels.HomeViewModel.StatusText))
        {
            App.Log($"HomePage: PropertyChanged {e.PropertyName}, VisualKind={_vm.VisualKind}, StatusText={_vm.StatusText}");
            UpdateConnectVisualState();
        }
        else if (e.PropertyName == nameof(ViewModels.HomeViewModel.NotificationText))
        {
            NotificationScroll.ScrollToTop();
        }
        else if (e.PropertyName == nameof(ViewModels.HomeViewModel.BanAlertMessage)
                 && !string.IsNullOrWhiteSpace(_vm.BanAlertMessage)
                 && _vm.BanAlertMessage != _lastShownBanMessage)
        {
            _lastShownBanMessage = _vm.BanAlertMessage;
            // The dialog is queued rather than shown inside the change notification, and it reads
            // BanAlertMessage when it runs. If the page has no window by then, nothing is shown,
            // but the text is already recorded as shown.
            Dispatcher.BeginInvoke(() =>
            {
                var owner = Window.GetWindow(this);
                if (owner != null)
                    Controls.AppDialog.ShowError("账号已被封禁", _vm.BanAlertMessage, owner);
            });
        }
    }

    /// <summary>
    /// 依据当前 VisualKind 切换按钮皮肤 + 底部盾牌 + Pulse/Spin 动画。
    /// </summary>
    private void UpdateConnectVisualState()
    {
        ViewModels.ConnectVisualKind kind = _vm.VisualKind;
        var isConnected = kind == ViewModels.ConnectVisualKind.Connected;
        // These three transitional kinds spin the icon and breathe the glow. Any kind that is
        // neither Connected nor one of these counts as idle.
        var isAnimating = kind is ViewModels.ConnectVisualKind.Connecting or ViewModels.ConnectVisualKind.Disconnecting or ViewModels.ConnectVisualKind.Switching;
        App.Log($"HomePage: UpdateConnectVisualState kind={kind}, isConnected={isConnected}, isAnimating={isAnimating}");

        // ── 按钮皮肤 ──
        var skin = Controls.ConnectButtonSkin.Create(kind, AppTheme.IsDarkMode);

        GlowEllipse.Fill = skin.Glow;
        // The glow base opacity is 0.95 when connected, 0.85 while changing state and 0.6 when
        // idle.
        GlowEllipse.Opacity = isConnected ? 0.95 : isAnimating ? 0.85 : 0.6;

        OuterEllipse.Fill = skin.Outer;
        OuterEllipse.Stroke = skin.OuterStroke;
        FaceEllipse.Fill = skin.Face;
        FaceEllipse.Stroke = skin.FaceStroke;
        HighlightEllipse.Fill = skin.Highlight;
        RingEllipse.Fill = skin.Ring;
        RingEllipse.Stroke = skin.RingStroke;
        CoreEllipse.Fill = skin.Core;

        BtnIcon.Foreground = skin.IconForeground;
        BtnText.Foreground = skin.IconForeground;

        // ── 顶部盾牌颜色 ──
        HeaderShield.Fill = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                isConnected ? (AppTheme.IsDarkMode ? "#2ED573" : "#20B56A") : "#8A94A0"));

        // ── 按钮底部投影 ──
        ButtonStack.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = skin.UnderShadow,
            BlurRadius = 18,
            ShadowDepth = 6,
            Direction = 270,
            Opacity = 0.85,
        };

        // ── Pulse 扩散环颜色 ──
        var pulseColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
            isConnected ? (AppTheme.IsDarkMode ? "#2ED573" : "#20B56A") : "#76B7E8");
        SetPulseRing(Pulse1, pulseColor);
        SetPulseRing(Pulse2, pulseColor);
        SetPulseRing(Pulse3, pulseColor);

        // ── 盾牌图标 ──
        ShieldIcon.Visibility = isConnected ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // ── 动画 ──
        var pulse = (System.Windows.Media.Animation.Storyboard)Resources["PulseStoryboard"];
        var spin  = (System.Windows.Media.Animation.Storyboard)Resources["SpinStoryboard"];
        var glow  = (System.Windows.Media.Animation.Storyboard)Resources["GlowBreathStoryboard"];

        if (isConnected)
        {
            spin.Stop(this);
            glow.Stop(this);
            // Resets the icon rotation so a spin stopped part way does not leave the icon tilted.
            BtnIconRotate.Angle = 0;
            // The second argument makes the storyboard controllable, which the later Stop(this)
            // calls need in order to affect it.
            pulse.Begin(this, true);
        }
        else
        {
            pulse.Stop(this);
            // Stopping the pulse storyboard does not reliably leave the rings hidden, so their
            // opacity is set to zero here.
            Pulse1.Opacity = 0;
            Pulse2.Opacity = 0;
            Pulse3.Opacity = 0;

            if (isAnimating)
            {
                spin.Begin(this, true);
                glow.Begin(this, true);
            }
            else
            {
                spin.Stop(this);
                glow.Stop(this);
                BtnIconRotate.Angle = 0;
                GlowEllipse.Opacity = 0.6;
            }
        }
    }

    private static void SetPulseRing(System.Windows.Shapes.Ellipse ring, System.Windows.Media.Color color)
    {
        // Keeps the color's RGB and sets alpha to 48/255 (about 19%) for the fill and 80/255
        // (about 31%) for the stroke, so the stroke shows more strongly than the fill.
        ring.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(48, color.R, color.G, color.B));
        ring.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(80, color.R, color.G, color.B));
    }

    private void ServerSelector_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The node list page gets the same view model, so a choice made there is seen by this
        // page.
        var nodeListPage = new NodeListPage(_vm);
        if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
        {
            mainWindow.NavigateToPage(nodeListPage);
        }
        else
        {
            // 回退：尝试在当前 Frame 导航
            var frame = FindAncestor<System.Windows.Controls.Frame>(this);
            // If no ancestor Frame is found, the click does nothing.
            frame?.Navigate(nodeListPage);
        }
    }

    private async void ConnectBtn_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void so the UI thread is not blocked while the toggle runs. The
        // command reports state through VisualKind, which repaints the button.
        await _vm.ToggleConnectCommand.ExecuteAsync(null);
    }

    private void NotificationBar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var notification = _vm.CurrentNotification;
        var owner = Window.GetWindow(this);
        // A page outside any window shows no dialog. Otherwise, a missing notification shows a
        // fixed placeholder message.
        if (owner == null) return;

        if (notification != null)
        {
            Controls.AppDialog.ShowNotification(notification.Title, notification.Content, owner);
        }
        else
        {
            Controls.AppDialog.ShowInfo("通知", "暂无通知", owner);
        }
    }
}
