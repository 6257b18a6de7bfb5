/*
 * Shows dialogs as a borderless, transparent, topmost window that is owned by the caller's window,
 * sized to it, and holds the dialog control as its content. ShowConfirm and the Show helper follow
 * the same steps: fill title, text and icon, cap the content height, color the icon, build the
 * overlay, show it, then play the entrance animation. Show returns the dialog at once, and the OK
 * button closes it through _onClosed. ShowConfirm instead runs a nested dispatcher loop until a
 * button, a press on the backdrop or the overlay closing completes its task, then returns that
 * answer.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ElsaVo.App.Controls
{
    /// <summary>
    /// 自定义弹窗 — 确认/通知 统一样式。
    /// </summary>
    public partial class AppDialog : UserControl
    {
        /// <summary>
        /// Set by CreateOverlay for every dialog, and closes the hosting overlay window; only the
        /// OK button invokes it.
        /// </summary>
        private Action? _onClosed;
        /// <summary>
        /// Set only by ShowConfirm, so the yes, no and backdrop handlers do nothing on
        /// notification-style dialogs.
        /// </summary>
        private Action<bool>? _onConfirmClosed;
        private Window? _overlay;

        public AppDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 显示一个确认弹窗（双按钮：是/否）。
        /// 返回 true 如果用户点"是"，false 如果点"否"或关闭。
        /// </summary>
        public static bool ShowConfirm(string title, string content, Window owner,
            bool question = true, bool isDanger = false)
        {
            // Holds the single answer; TrySetResult lets the first completion win, so a later
            // Closed event cannot turn a yes into a no.
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new AppDialog();
            dialog.TitleText.Text = title;
            dialog.ContentText.Text = content;
            dialog.IconText.Text = question ? "\uE8F6" : "\uE946"; // 问号 ? 信息 ℹ
            dialog.OkBtn.Visibility = Visibility.Collapsed;
            dialog.DualBtnPanel.Visibility = Visibility.Visible;
            // Runs before CreateOverlay, so the scroll cap is already in place when the overlay
            // first lays out the dialog.
            dialog.FitContentHeight(owner);
            // A danger action takes the red palette of the error dialog, its confirm button included.
            ApplyTheme(dialog, isDanger ? "#E45B65" : "#438FD0", isDanger ? "#FEF2F2" : "#F0F4FF");
            // Must follow ApplyTheme, which creates the icon brush that the yes button then
            // shares.
            if (isDanger) dialog.YesBtn.Foreground = dialog.IconText.Foreground;

            var overlay = CreateOverlay(dialog, owner);
            dialog._overlay = overlay;
            // Completes the task, then closes the overlay; the nested frame ends only after this
            // handler, so the dialog is already gone when ShowConfirm returns its answer. Closing
            // the overlay any other way answers false.
            dialog._onConfirmClosed = result =>
            {
                tcs.TrySetResult(result);
                overlay.Close();
            };
            overlay.Closed += (_, _) => tcs.TrySetResult(false);
            overlay.Show();
            dialog.PlayEntrance();

            // 阻塞直到用户点击，模拟 MessageBox 行为
            owner.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            var frame = new DispatcherFrame();
            // The continuation clears Continue when the task completes, which ends the nested loop
            // that PushFrame runs; until then, input and rendering keep being processed.
            tcs.Task.ContinueWith(_ => frame.Continue = false);
            Dispatcher.PushFrame(frame);

            // The frame exits only after the task has completed, so Result returns the stored
            // answer without waiting.
            return tcs.Task.Result;
        }

        /// <summary>显示通知弹窗（默认浅蓝色铃铛）。</summary>
        public static AppDialog ShowNotification(string title, string content, Window owner)
            => Show(title, content, "\uE7F4", "#438FD0", "#F0F4FF", owner);

        /// <summary>显示关于弹窗（默认蓝色信息图标）。</summary>
        public static AppDialog ShowAbout(string title, string content, Window owner)
            => Show(title, content, "\uE946", "#438FD0", "#F0F4FF", owner);

        /// <summary>显示普通信息弹窗（默认蓝色信息图标 ℹ）。</summary>
        public static AppDialog ShowInfo(string title, string content, Window owner)
            => Show(title, content, "\uE946", "#438FD0", "#F0F4FF", owner);

        /// <summary>显示成功弹窗（绿色对勾）。</summary>
        public static AppDialog ShowSuccess(string title, string content, Window owner)
            => Show(title, content, "\uE73E", "#20B56A", "#E8F5EE", owner);

        /// <summary>显示警告弹窗（橙色三角）。</summary>
        public static AppDialog ShowWarning(string title, string content, Window owner)
            => Show(title, content, "\uE7BA", "#D97706", "#FFF8E1", owner);

        /// <summary>显示错误弹窗（红色叉）。</summary>
        public static AppDialog ShowError(string title, string content, Window owner)
            => Show(title, content, "\uEA39", "#E45B65", "#FEF2F2", owner);

        private static void ApplyTheme(AppDialog dialog, string iconColor, string iconBg)
        {
            var fg = (Color)ColorConverter.ConvertFromString(iconColor);
            // In dark mode every dialog gets the same fixed circle background and only the icon
            // color differs per kind.
            var bg = (Color)ColorConverter.ConvertFromString(AppTheme.IsDarkMode ? "#2A3442" : iconBg);
            dialog.IconText.Foreground = new SolidColorBrush(fg);
            dialog.IconCircle.Background = new SolidColorBrush(bg);
        }

        /// <summary>
        /// Runs after the overlay is shown: opacity goes 0 to 1 over 180 ms, while the card scales
        /// from 0.92 to 1.0 over 220 ms with a slight BackEase overshoot.
        /// </summary>
        private void PlayEntrance()
        {
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(OpacityProperty, fadeIn);

            var scale = new DoubleAnimation(0.92, 1.0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new BackEase { Amplitude = 0.3, EasingMode = EasingMode.EaseOut }
            };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            // Each axis gets its own animation instance.
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale.Clone());
        }

        /// <summary>按宿主窗口高度限制内容区的最大高度。</summary>
        private void FitContentHeight(Window owner)
        {
            // Leaves 250 units for the rest of the dialog, and falls back to 700 when the owner
            // has not been laid out. For example, an owner 900 high gives 650, clamped to 380; a
            // height of 500 gives 250; a height of 300 gives 50, raised to 160.
            var available = (owner.ActualHeight > 0 ? owner.ActualHeight : 700) - 250;
            ContentScroll.MaxHeight = System.Math.Clamp(available, 160, 380);
        }

        private static Window CreateOverlay(AppDialog dialog, Window owner)
        {
            // The window copies the owner's current size only once, so later resizing of the owner
            // does not reach it.
            var overlay = new Window
            {
                Content = dialog,
                Width = owner.ActualWidth,
                Height = owner.ActualHeight,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner
            };
            // Captures this overlay, so OkBtn_Click closes the window that hosts this dialog.
            dialog._onClosed = () => overlay.Close();
            return overlay;
        }

        private static AppDialog Show(string title, string content, string icon, string iconColor, string iconBg, Window owner)
        {
            var dialog = new AppDialog
            {
                TitleText = { Text = title },
                ContentText = { Text = content },
                IconText = { Text = icon }
            };
            dialog.FitContentHeight(owner);
            ApplyTheme(dialog, iconColor, iconBg);
            var overlay = CreateOverlay(dialog, owner);
            overlay.Show();
            dialog.PlayEntrance();
            // The caller gets the dialog back while it is still open; nothing here waits for it to
            // close.
            return dialog;
        }

        private void OkBtn_Click(object? sender, RoutedEventArgs e)
        {
            _onClosed?.Invoke();
        }

        private void YesBtn_Click(object? sender, RoutedEventArgs e)
        {
            _onConfirmClosed?.Invoke(true);
        }

        private void NoBtn_Click(object? sender, RoutedEventArgs e)
        {
            _onConfirmClosed?.Invoke(false);
        }

        private void Overlay_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            // Answers no on confirm dialogs only; notification dialogs ignore backdrop presses
            // because _onConfirmClosed is null.
            _onConfirmClosed?.Invoke(false);
        }

        /// <summary>
        /// Marking the bubbling press handled keeps it from reaching handlers on enclosing
        /// elements, so a press inside the card does not count as a backdrop press.
        /// </summary>
        private void Card_MouseDown(object? sender, MouseButtonEventArgs e) => e.Handled = true;
    }
}
