using System.Windows;
using System.Windows.Controls;
using ElsaVo.Core.Models;

namespace ElsaVo.App.Controls
{
    /// <summary>
    /// 非阻塞的选项弹窗：每个选项一个按钮，当前值加粗；点选后关闭并通过 OnPicked 回报。
    /// Show 立即返回，调用方在返回后订阅选择事件。
    /// </summary>
    public abstract class PickerDialog<T> : Window
    {
        /// <summary>
        /// Options are enumerated once. If current equals none of them, every label is normal
        /// weight.
        /// </summary>
        protected PickerDialog(Window owner, string title, IEnumerable<T> options, T current,
            Func<T, string> label, Func<T, string>? description = null)
        {
            Owner = owner;
            Title = title;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            var panel = new StackPanel { Margin = new Thickness(16), MinWidth = 240 };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
            foreach (var option in options)
            {
                var text = new StackPanel();
                text.Children.Add(new TextBlock
                {
                    Text = label(option),
                    FontWeight = EqualityComparer<T>.Default.Equals(option, current) ? FontWeights.SemiBold : FontWeights.Normal,
                });
                // Without a description function, each button shows only its label.
                if (description != null)
                    text.Children.Add(new TextBlock { Text = description(option), Opacity = 0.7, TextWrapping = TextWrapping.Wrap, MaxWidth = 260 });
                var button = new Button
                {
                    Content = text,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                // The dialog is closed before OnPicked runs, so subscribers never see it still
                // open.
                button.Click += (_, _) =>
                {
                    Close();
                    OnPicked(option);
                };
                panel.Children.Add(button);
            }
            Content = panel;
        }

        protected abstract void OnPicked(T value);
    }

    /// <summary>主题选择：跟随系统 / 浅色 / 深色。</summary>
    public sealed class ThemePickerDialog : PickerDialog<ThemeMode>
    {
        public event Action<ThemeMode>? ThemeSelected;

        /// <summary>
        /// Every ThemeMode value becomes a button, in declaration order.
        /// </summary>
        private ThemePickerDialog(Window owner)
            : base(owner, "主题", Enum.GetValues<ThemeMode>(), AppTheme.Mode, AppTheme.ModeDisplayName) { }

        /// <summary>
        /// Show returns at once. The caller subscribes to ThemeSelected on the returned dialog, and
        /// clicks are handled only after that.
        /// </summary>
        public static ThemePickerDialog Show(Window owner)
        {
            var dialog = new ThemePickerDialog(owner);
            dialog.Show();
            return dialog;
        }

        protected override void OnPicked(ThemeMode value) => ThemeSelected?.Invoke(value);
    }

    /// <summary>网络模式选择：智能分流 / 全局模式。</summary>
    public sealed class ModePickerDialog : PickerDialog<NetworkMode>
    {
        public event Action<NetworkMode>? ModeSelected;

        /// <summary>
        /// Unlike the theme picker, this list is fixed here and is not read from the enum, so only
        /// these two modes in this order are offered.
        /// </summary>
        private ModePickerDialog(Window owner)
            : base(owner, "网络模式", [NetworkMode.BypassChina, NetworkMode.Global], AppNetworkMode.CurrentMode,
                AppNetworkMode.DisplayName, AppNetworkMode.DisplayDescription) { }

        /// <summary>
        /// Returns at once, like ThemePickerDialog.Show. Subscribe to ModeSelected on the returned
        /// dialog.
        /// </summary>
        public static ModePickerDialog Show(Window owner)
        {
            var dialog = new ModePickerDialog(owner);
            dialog.Show();
            return dialog;
        }

        protected override void OnPicked(NetworkMode value) => ModeSelected?.Invoke(value);
    }
}
