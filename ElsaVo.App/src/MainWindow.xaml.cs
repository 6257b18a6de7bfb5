/*
 * Runs the app's single main window: a frame showing one of four pages, a bottom nav bar with a
 * sliding pill, and a tray icon that keeps the process reachable while the window is hidden. The
 * constructor resolves the shared HomeViewModel from the host, shows HomePage, and wires up the
 * theme and tray events. Every page switch (nav clicks, NavigateToPage, theme-driven rebuilds)
 * keeps _activePageKey, the pill, the icon colours and the bottom bar's visibility in step.
 * TrayPopupMenu keeps at most one borderless overlay holding a TrayMenuControl, whose actions call
 * back into ShowWindow or ExitApp.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using ElsaVo.App.Pages;
using WinForms = System.Windows.Forms;
using DrawingIcon = System.Drawing.Icon;
using DrawingPoint = System.Drawing.Point;
using DrawingSystemIcons = System.Drawing.SystemIcons;
using ElsaVo.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaVo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared with HomePage and NodeListPage; stays null if resolving it throws in the constructor,
    /// which is why ShowWindow uses ?. on it.
    /// </summary>
    private readonly HomeViewModel _homeVm;
    private readonly WinForms.NotifyIcon _trayIcon;
    /// <summary>
    /// Set by ExitApp before it calls Close, so OnClosed does not unsubscribe and dispose the tray
    /// icon a second time.
    /// </summary>
    private bool _isExiting;
    /// <summary>
    /// One of "Home", "Nodes", "Member" or "Profile"; OnThemeChanged reads it to rebuild whichever
    /// page is showing.
    /// </summary>
    private string _activePageKey = "Home";

    public MainWindow()
    {
        InitializeComponent();
        DwmHelper.ApplyMicaEffect(this);

        // Page setup failures are only logged, so the window and tray icon still come up.
        try
        {
            _homeVm = App.Host.Services.GetRequiredService<HomeViewModel>();
            // Only acts when HomePage is the current content; the event is ignored while another
            // page is shown.
            _homeVm.ConnectVisualStateChanged += () =>
            {
                App.Log($"MainWindow: ConnectVisualStateChanged fired, page={ContentFrame.Content?.GetType().Name}");
                if (ContentFrame.Content is Pages.HomePage homePage)
                    homePage.RefreshConnectVisual();
            };
            ContentFrame.Navigate(new HomePage(_homeVm));
            Controls.Motion.PlayPageEntrance(ContentFrame.Content as FrameworkElement);
            PatternBg.Opacity = AppTheme.IsDarkMode ? 0.0 : 0.5;
            // Deferred to Loaded and not animated, because MoveNavPill and SetNavIconColor skip
            // animation until IsLoaded is true.
            Loaded += (_, _) => UpdateNavHighlight(_activePageKey);
            // Runs after the handler above is attached and HomePage is shown, so any
            // ConnectVisualStateChanged it raises reaches the page.
            _homeVm.SyncStateFromManager();
        }
        catch (Exception ex)
        {
            App.Log($"MainWindow init error: {ex}");
        }

        // Created outside the try block so the tray icon exists even when page setup failed.
        _trayIcon = new WinForms.NotifyIcon
        {
            Text = "虎啸加速器",
            Visible = true,
            Icon = LoadAppIcon()
        };
        _trayIcon.MouseClick += TrayIcon_MouseClick;
        _trayIcon.DoubleClick += (_, _) =>
        {
            ShowWindow();
        };

        // AppTheme is static, so this subscription keeps the window referenced until ExitApp or
        // OnClosed removes it.
        AppTheme.ThemeChanged += OnThemeChanged;
    }

    private void OnThemeChanged()
    {
        // Marshals to the UI thread whatever thread raises ThemeChanged; Send priority runs it
        // ahead of other queued work.
        Dispatcher.BeginInvoke(() =>
        {
            DwmHelper.UpdateDarkMode(this, AppTheme.IsDarkMode);
            PatternBg.Opacity = AppTheme.IsDarkMode ? 0.0 : 0.5;

            Controls.Motion.PlayThemeCrossfade(WindowRootBorder);

            // Pages are rebuilt so they pick up the new theme's resources; the key is read first
            // and also drives the highlight and bar updates.
            var currentPage = _activePageKey;
            RecreateActivePage(currentPage);
            UpdateNavHighlight(currentPage);
            UpdateBottomBarVisibility(currentPage);
        }, System.Windows.Threading.DispatcherPriority.Send);
    }

    /// <summary>
    /// An unknown key falls back to HomePage. No entrance animation plays here, since the theme
    /// crossfade covers the swap.
    /// </summary>
    private void RecreateActivePage(string active)
    {
        try
        {
            UIElement newPage = active switch
            {
                "Nodes" => new NodeListPage(_homeVm),
                "Member" => new MemberPage(),
                "Profile" => new SettingsPage(),
                _ => new HomePage(_homeVm)
            };
            ContentFrame.Navigate(newPage);
            // Clears the frame's journal so replaced pages are not kept in its back stack.
            while (ContentFrame.CanGoBack)
                ContentFrame.RemoveBackEntry();
        }
        catch (Exception ex)
        {
            App.Log($"RecreateActivePage error: {ex}");
        }
    }

    /// <summary>
    /// Tries three sources in order: the executable's associated icon, then icon.png next to the
    /// executable, then the system default. Exceptions in either attempt are swallowed, so it
    /// always returns an icon.
    /// </summary>
    private DrawingIcon LoadAppIcon()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (exePath != null && System.IO.File.Exists(exePath))
            {
                return DrawingIcon.ExtractAssociatedIcon(exePath) ?? DrawingSystemIcons.Application;
            }
        }
        catch { }
        try
        {
            var pngPath = System.IO.Path.Combine(App.ExeDir, "icon.png");
            if (System.IO.File.Exists(pngPath))
            {
                using var bmp = new System.Drawing.Bitmap(pngPath);
                // The bitmap is disposed by the using; the icon is built from the separate HICON
                // handle that GetHicon created.
                return DrawingIcon.FromHandle(bmp.GetHicon());
            }
        }
        catch { }
        return DrawingSystemIcons.Application;
    }

    public void ShowWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost on and then off brings the window in front of others without leaving it
        // pinned there.
        Topmost = true;
        Topmost = false;
        _homeVm?.SyncStateFromManager();
    }

    private void TrayIcon_MouseClick(object? sender, WinForms.MouseEventArgs e)
    {
        // Right clicks open the popup; a left double click is handled separately and restores the
        // window.
        if (e.Button != WinForms.MouseButtons.Right) return;
        // Cursor.Position is in physical screen pixels; TrayPopupMenu.Show converts it to DIPs.
        TrayPopupMenu.Show(this, WinForms.Cursor.Position);
    }

    public void ExitApp()
    {
        // Set first so that Close, which leads to OnClosed, skips its own cleanup; Shutdown then
        // ends the process.
        _isExiting = true;
        AppTheme.ThemeChanged -= OnThemeChanged;
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Hides instead of closing, so the process keeps running behind the tray icon; the balloon
        // shows for 2000 ms.
        Hide();
        _trayIcon.ShowBalloonTip(2000, "虎啸加速器", "程序已最小化到系统托盘，双击图标可恢复窗口。", WinForms.ToolTipIcon.Info);
    }

    /// <summary>
    /// State and highlight are updated before navigating, so the pill moves even if creating the
    /// page throws.
    /// </summary>
    private void NavHome_Click(object sender, RoutedEventArgs e)
    {
        _activePageKey = "Home";
        UpdateNavHighlight("Home", animate: true);
        UpdateBottomBarVisibility("Home");
        SafeNavigate(() => new HomePage(_homeVm));
    }

    private void NavNodes_Click(object sender, RoutedEventArgs e)
    {
        _activePageKey = "Nodes";
        UpdateNavHighlight("Nodes", animate: true);
        UpdateBottomBarVisibility("Nodes");
        SafeNavigate(() => new NodeListPage(_homeVm));
    }

    private void NavMember_Click(object sender, RoutedEventArgs e)
    {
        _activePageKey = "Member";
        UpdateNavHighlight("Member", animate: true);
        UpdateBottomBarVisibility("Member");
        SafeNavigate(() => new MemberPage());
    }

    private void NavSettings_Click(object sender, RoutedEventArgs e)
    {
        _activePageKey = "Profile";
        UpdateNavHighlight("Profile", animate: true);
        UpdateBottomBarVisibility("Profile");
        SafeNavigate(() => new SettingsPage());
    }

    private void UpdateNavHighlight(string active, bool animate = false)
    {
        // Three icons for four keys: Home is 0, Nodes is 1, and every other key, Member and
        // Profile included, maps to 2.
        var index = active switch { "Home" => 0, "Nodes" => 1, _ => 2 };

        MoveNavPill(index, animate);

        var selectedColor = IconColorOf("GlassNavSelectedIconBrush");
        var unselectedColor = IconColorOf("GlassNavUnselectedIconBrush");
        SetNavIconColor(NavHomeIcon, index == 0 ? selectedColor : unselectedColor, animate);
        SetNavIconColor(NavNodesIcon, index == 1 ? selectedColor : unselectedColor, animate);
        SetNavIconColor(NavProfileIcon, index == 2 ? selectedColor : unselectedColor, animate);
    }

    /// <summary>
    /// Falls back to gray when the resource is missing or is not a SolidColorBrush.
    /// </summary>
    private static Color IconColorOf(string key)
        => AppTheme.GetBrush(key) is System.Windows.Media.SolidColorBrush b ? b.Color : Colors.Gray;

    /// <summary>
    /// Centres the pill in one of three equal columns inside 6 px side padding.
    /// </summary>
    private void MoveNavPill(int index, bool animate)
    {
        const double pillPadding = 6.0;
        // Needs both BottomNavBar.Width and NavPill.Width set explicitly, since an Auto Width
        // reads as NaN. Example: bar 300 and pill 60 give columnWidth (300-12)/3 = 96, so index 1
        // targets 6 + 96 + (96-60)/2 = 120.
        var columnWidth = (BottomNavBar.Width - pillPadding * 2) / 3;
        var target = pillPadding + index * columnWidth + (columnWidth - NavPill.Width) / 2;

        if (!animate || !IsLoaded)
        {
            // Clears any running animation, which would otherwise override the local value set
            // next.
            NavPill.BeginAnimation(Canvas.LeftProperty, null);
            Canvas.SetLeft(NavPill, target);
            return;
        }

        NavPill.BeginAnimation(Canvas.LeftProperty, new System.Windows.Media.Animation.DoubleAnimation(
            target, TimeSpan.FromMilliseconds(240))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        });
    }

    private void SetNavIconColor(TextBlock icon, Color target, bool animate)
    {
        var brush = new SolidColorBrush(target);
        // Animates a fresh brush that starts at the current colour, instead of the existing
        // Foreground, which may be a shared or frozen resource brush that cannot be animated.
        if (animate && IsLoaded && icon.Foreground is SolidColorBrush current)
        {
            brush = new SolidColorBrush(current.Color);
            brush.BeginAnimation(SolidColorBrush.ColorProperty, new System.Windows.Media.Animation.ColorAnimation(
                target, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            });
        }
        icon.Foreground = brush;
    }

    /// <summary>
    /// Takes a factory so that exceptions thrown by page constructors are caught and logged here as
    /// well.
    /// </summary>
    private void SafeNavigate(Func<UIElement> createPage)
    {
        try
        {
            ContentFrame.Navigate(createPage());
            Controls.Motion.PlayPageEntrance(ContentFrame.Content as FrameworkElement);
            while (ContentFrame.CanGoBack)
                ContentFrame.RemoveBackEntry();
        }
        catch (Exception ex)
        {
            App.Log($"Navigation error: {ex}");
        }
    }

    /// <summary>
    /// Public entry point for switching pages from outside. The key comes from the page's type, and
    /// unknown page types keep the previous key.
    /// </summary>
    public void NavigateToPage(UIElement page)
    {
        try
        {
            var key = page switch
            {
                NodeListPage => "Nodes",
                MemberPage => "Member",
                SettingsPage => "Profile",
                HomePage => "Home",
                _ => _activePageKey
            };
            _activePageKey = key;

            ContentFrame.Navigate(page);
            Controls.Motion.PlayPageEntrance(ContentFrame.Content as FrameworkElement);
            while (ContentFrame.CanGoBack)
                ContentFrame.RemoveBackEntry();
            UpdateNavHighlight(_activePageKey, animate: true);
            UpdateBottomBarVisibility(_activePageKey);
        }
        catch (Exception ex)
        {
            App.Log($"NavigateToPage error: {ex}");
        }
    }

    private void UpdateBottomBarVisibility(string activeKey)
    {
        // Only the Member page hides the nav bar; every other key shows it.
        var hide = activeKey == "Member";
        var target = hide ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        // Returns early when nothing changes, so showing the bar again does not replay the fade.
        if (BottomNavBar.Visibility == target) return;

        if (target == System.Windows.Visibility.Collapsed)
        {
            BottomNavBar.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        BottomNavBar.Opacity = 0;
        BottomNavBar.Visibility = System.Windows.Visibility.Visible;
        // From 0 explicitly: the last fade-in still holds the opacity at 1, over the value set above.
        BottomNavBar.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
            0, 1, TimeSpan.FromMilliseconds(200)));
    }

    protected override void OnClosed(EventArgs e)
    {
        // When ExitApp already did this cleanup, it is skipped.
        if (!_isExiting)
        {
            AppTheme.ThemeChanged -= OnThemeChanged;
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        base.OnClosed(e);
    }
}

/// <summary>
/// Static holder for the tray popup; Show replaces any popup already open.
/// </summary>
public static class TrayPopupMenu
{
    private static Window? _overlay;

    public static void Show(Window owner, System.Drawing.Point screenPos)
    {
        // Closes any open popup first, so only one overlay exists at a time.
        Close();

        var menu = new TrayMenuControl();
        menu.ShowWindowRequested += () =>
        {
            Close();
            // The call is queued through the dispatcher so it runs after the overlay closes. The
            // cast requires the owner to be a MainWindow.
            owner.Dispatcher.BeginInvoke(() => ((MainWindow)owner).ShowWindow());
        };
        menu.ExitRequested += () =>
        {
            Close();
            owner.Dispatcher.BeginInvoke(() => ((MainWindow)owner).ExitApp());
        };

        var overlay = new Window
        {
            Content = menu,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
            Focusable = false,
            SizeToContent = SizeToContent.WidthAndHeight
        };

        var workArea = SystemParameters.WorkArea;
        // Shown at 0,0 first so SizeToContent can measure the menu; ActualWidth and ActualHeight
        // are only known after Show.
        overlay.Left = 0;
        overlay.Top = 0;

        _overlay = overlay;
        overlay.Show();
        var w = overlay.ActualWidth;
        var h = overlay.ActualHeight;

        // 托盘点击位置：物理像素 → WPF DIP
        var source = System.Windows.PresentationSource.FromVisual(overlay);
        // Without a PresentationSource the popup stays at 0,0.
        if (source != null)
        {
            var dpi = source.CompositionTarget.TransformFromDevice;
            var d = dpi.Transform(new Point(screenPos.X, screenPos.Y));

            // Opens above the click with a 2 px gap, for example at 1040 - 100 - 2 = 938 for a 100
            // DIP tall menu. If that goes above the work area, it opens 2 px below the click
            // instead.
            double top = d.Y - h - 2;
            if (top < workArea.Top) top = d.Y + 2;

            // Centred on the click, then kept 4 px inside the work area's left and right edges.
            double left = d.X - w / 2;
            if (left < workArea.Left) left = workArea.Left + 4;
            if (left + w > workArea.Right) left = workArea.Right - w - 4;

            overlay.Left = left;
            overlay.Top = top;
        }

        // Clicking anywhere outside the popup deactivates it and closes it.
        overlay.Deactivated += (_, _) => Close();
    }

    public static void Close()
    {
        if (_overlay != null)
        {
            // The field is cleared before closing so that a Close call re-entered through
            // Deactivated finds nothing to do.
            var o = _overlay;
            _overlay = null;
            o.Deactivated -= (_, _) => Close();
            try { o.Close(); } catch { }
        }
    }
}

/// <summary>
/// Builds the tray menu in code. Colours come from the theme at construction time, so only menus
/// created after a theme change pick up the new theme.
/// </summary>
public class TrayMenuControl : System.Windows.Controls.UserControl
{
    public event Action? ShowWindowRequested;
    public event Action? ExitRequested;

    public TrayMenuControl()
    {
        bool isDark = AppTheme.IsDarkMode;
        var menuBg = (Color)ColorConverter.ConvertFromString(isDark ? "#1E2632" : "#F5F8FC");
        var fgText = (Color)ColorConverter.ConvertFromString(isDark ? "#F2F6FA" : "#1A2332");
        var fgSub = (Color)ColorConverter.ConvertFromString(isDark ? "#8FA0B2" : "#718096");
        var borderCol = (Color)ColorConverter.ConvertFromString(isDark ? "#344256" : "#CBD5E0");
        var hoverBg = (Color)ColorConverter.ConvertFromString(isDark ? "#263241" : "#E2E8F0");
        var divCol = (Color)ColorConverter.ConvertFromString(isDark ? "#2D3746" : "#D8E0E8");

        // The buttons only raise events; TrayPopupMenu decides what showing or exiting means.
        var btnShow = CreateMenuItem("\uE7F4", "显示主窗口", fgText, hoverBg);
        btnShow.Click += (_, _) => ShowWindowRequested?.Invoke();

        var div = new System.Windows.Controls.Border
        {
            Height = 1,
            Background = new SolidColorBrush(divCol),
            Margin = new Thickness(12, 2, 12, 2)
        };

        var btnExit = CreateMenuItem("\uE711", "退出", fgSub, hoverBg);
        btnExit.Click += (_, _) => ExitRequested?.Invoke();

        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(4) };
        panel.Children.Add(btnShow);
        panel.Children.Add(div);
        panel.Children.Add(btnExit);

        var border = new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush(menuBg),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(borderCol),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            Child = panel,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 20,
                ShadowDepth = 4,
                Opacity = 0.15
            }
        };

        Content = border;
    }

    /// <summary>
    /// Lays out an icon glyph docked left with the label beside it, both in the given foreground
    /// colour.
    /// </summary>
    private static System.Windows.Controls.Button CreateMenuItem(string icon, string text, Color fg, Color hoverBg)
    {
        var btn = new System.Windows.Controls.Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6, 8, 6),
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI"),
            FontSize = 13
        };

        var panel = new System.Windows.Controls.DockPanel();
        var iconBlock = new TextBlock
        {
            Text = icon,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = new SolidColorBrush(fg),
            VerticalAlignment = VerticalAlignment.Center
        };
        System.Windows.Controls.DockPanel.SetDock(iconBlock, System.Windows.Controls.Dock.Left);

        var textBlock = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(fg),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };

        panel.Children.Add(iconBlock);
        panel.Children.Add(textBlock);
        btn.Content = panel;

        // Replaces the default button chrome with a rounded border that only changes colour on
        // hover.
        btn.Template = CreateMenuItemTemplate(hoverBg);
        return btn;
    }

    /// <summary>
    /// Built from XAML text so the hover trigger can be declared. hoverBg is inserted in Color's
    /// #AARRGGBB string form, which XAML converts into a brush.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate CreateMenuItemTemplate(Color hoverBg)
    {
        var xamlStr = $@"
<ControlTemplate TargetType='Button' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Border x:Name='bd' Background='Transparent' CornerRadius='8' Padding='0'>
    <ContentPresenter HorizontalAlignment='Stretch' VerticalAlignment='Center'/>
  </Border>
  <ControlTemplate.Triggers>
    <Trigger Property='IsMouseOver' Value='True'>
      <Setter TargetName='bd' Property='Background' Value='{hoverBg}'/>
    </Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>";
        var ctx = new System.Windows.Markup.ParserContext();
        ctx.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
        ctx.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
        return (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(xamlStr, ctx);
    }
}
