/*
 * Adds a press-and-release scale effect to any element through an attached bool property. Turning
 * the property on centers the transform origin, makes sure the element has a ScaleTransform, and
 * subscribes three mouse handlers. The handlers find that scale each time through ScaleOf, shrink
 * it to 0.86 on press, and spring it back to 1.0 on release or when the pointer leaves. Turning
 * the property off only removes the handlers.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElsaVo.App.Controls
{
    /// <summary>
    /// 给任意控件加「按下压缩 → 松手回弹」质感（iPhone 风格面板按下反馈）。
    /// XAML 里：xmlns:ctl + &lt;Border ctl:PressScale.IsEnabled="True" ...&gt;
    /// 启用时绑定 PreviewMouseDown / Up / Leave 三条路由，把宿主控件的第一个 ScaleTransform（无则新建）对着中心做
    /// 1.0 → 0.86 → 1.0 的弹簧插值。按下用短促 QuadraticEase，松手用 BackEase 轻微回弹。
    /// </summary>
    public static class PressScale
    {
        /// <summary>
        /// Defaults to false, and the callback runs only when the value actually changes, so
        /// setting true twice does not add the handlers twice.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled", typeof(bool), typeof(PressScale),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);
        public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Elements that are not FrameworkElement are ignored silently, in both directions.
            if (d is not FrameworkElement fe) return;
            if ((bool)e.NewValue)
            {
                fe.RenderTransformOrigin = new Point(0.5, 0.5);
                EnsureScaleTransform(fe);
                // Preview events tunnel down before the element's own handlers run, so the effect
                // still plays when a child control handles the click.
                fe.PreviewMouseLeftButtonDown += OnDown;
                fe.PreviewMouseLeftButtonUp += OnUp;
                // If the pointer leaves while the button is held, the release can happen somewhere
                // else, so leaving also triggers the rebound.
                fe.MouseLeave += OnLeave;
            }
            else
            {
                // The transform and origin added earlier stay in place; the scale simply stops
                // animating.
                fe.PreviewMouseLeftButtonDown -= OnDown;
                fe.PreviewMouseLeftButtonUp -= OnUp;
                fe.MouseLeave -= OnLeave;
            }
        }

        private static void EnsureScaleTransform(FrameworkElement fe)
        {
            var t = fe.RenderTransform;
            if (t is ScaleTransform) return; // 用户已配好，直接复用动画
            // An existing scale inside a group is reused as well, and ScaleOf will pick the first
            // one.
            if (t is TransformGroup grp && grp.Children.Any(c => c is ScaleTransform)) return;
            // 有其他 transform 的话不覆盖（曲线/位移装饰），只能插一个 Scale
            if (t is TransformGroup existing)
            {
                // Appended last, so the scale is applied after the group's other transforms.
                existing.Children.Add(new ScaleTransform(1, 1));
                return;
            }
            var group = new TransformGroup();
            // A single non-scale transform keeps its effect; for example, a RotateTransform
            // becomes the group [Rotate, Scale].
            if (t is not null) group.Children.Add(t);
            group.Children.Add(new ScaleTransform(1, 1));
            fe.RenderTransform = group;
        }

        /// <summary>
        /// Returns null when RenderTransform has since been replaced by a transform that is neither
        /// a scale nor a group, which turns both handlers into no-ops.
        /// </summary>
        private static ScaleTransform? ScaleOf(FrameworkElement fe) => fe.RenderTransform switch
        {
            ScaleTransform s => s,
            TransformGroup g => g.Children.OfType<ScaleTransform>().FirstOrDefault(),
            _ => null
        };

        private static void OnDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            var scale = ScaleOf(fe);
            if (scale is null) return;
            // A To-only animation starts from the current animated value, so pressing again during
            // the rebound continues from wherever the scale is.
            var shrink = new DoubleAnimation(0.86, TimeSpan.FromMilliseconds(90))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink.Clone());
        }

        private static void OnUp(object sender, MouseButtonEventArgs e) => Release(sender);
        private static void OnLeave(object sender, MouseEventArgs e) => Release(sender);

        private static void Release(object sender)
        {
            if (sender is not FrameworkElement fe) return;
            var scale = ScaleOf(fe);
            if (scale is null) return;
            // An amplitude of 0.9 lets the scale overshoot past 1.0 before it settles; both axes
            // share this easing instance and finish together after 200 ms.
            var spring = new BackEase { Amplitude = 0.9, EasingMode = EasingMode.EaseOut };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(200)) { EasingFunction = spring });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(200)) { EasingFunction = spring });
        }
    }
}
