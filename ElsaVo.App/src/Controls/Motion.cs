using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElsaVo.App.Controls
{
    /// <summary>
    /// 页面切换与主题切换的短动画：新页面淡入并轻微上移；主题切换时窗口根容器从半透明淡回。
    /// </summary>
    public static class Motion
    {
        private static readonly Duration EntranceDuration = TimeSpan.FromMilliseconds(220);
        private static readonly Duration CrossfadeDuration = TimeSpan.FromMilliseconds(260);

        /// <summary>Null-safe: the frame's content may not be a FrameworkElement yet.</summary>
        public static void PlayPageEntrance(FrameworkElement? page)
        {
            if (page is null) return;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Each call installs a fresh transform, so the page always starts 12 units low. The Y
            // animation has to run on this same instance to move the page.
            var shift = new TranslateTransform(0, 12);
            page.RenderTransform = shift;
            page.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, EntranceDuration) { EasingFunction = ease });
            shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(12, 0, EntranceDuration) { EasingFunction = ease });
        }

        public static void PlayThemeCrossfade(Border root)
        {
            // Starting from 0.6 rather than 0 keeps the window readable while colours swap. A new
            // crossfade replaces one still running.
            root.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.6, 1, CrossfadeDuration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        }
    }
}
