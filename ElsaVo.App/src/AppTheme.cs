using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using ElsaVo.App.ViewModels;

namespace ElsaVo.App;

/// <summary>
/// The numeric values are what the enum holds, so System is default(ThemeMode) and a zeroed or
/// unset field reads as "follow Windows".
/// </summary>
public enum ThemeMode
{
    Light = 1,
    Dark = 2,
    System = 0,
}

/// <summary>
/// 外观模式（细调色板）作用域：
/// - 自己解析系统深浅模式，所有自绘窗口/控件只读这一份状态；
/// - 自己替换 Application.Current.Resources 中的 SolidColorBrush（单一真相源，
///   避免「自绘面板刷新 + 原生弹窗保持旧 DynamicResource 引用导致闪屏」）；
/// - 切换/系统配色变化时广播 ThemeChanged。
/// </summary>
public static class AppTheme
{
    /// <summary>持久化文件名：保留原 theme.json 路径与字段，兼容「单值→细调色板」平滑迁移。</summary>
    private static readonly string ThemePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElsaVo", "theme.json");

    /// <summary>
    /// Starts as System, so code reading it before Load sees "follow Windows" together with
    /// IsDarkMode false.
    /// </summary>
    public static ThemeMode Mode { get; private set; } = ThemeMode.System;

    /// <summary>当前解析后是否处于深色模式（IsDarkMode = Light→false；Dark→true；System 跟随 Windows）。</summary>
    public static bool IsDarkMode { get; private set; }

    /// <summary>
    /// Guards RegisterSystemThemeListener so repeated Load calls attach only one
    /// UserPreferenceChanged handler.
    /// </summary>
    private static bool _systemListenerRegistered;

    /// <summary>
    /// 主题刷新通知；UI 控件需订阅此事件并做最小刷新。
    /// </summary>
    public static event Action? ThemeChanged;

    /// <summary>
    /// 启动时调用一次：读取持久化设置、解析一次当前 effective 态、替换 brush。
    /// </summary>
    public static void Load()
    {
        // Order matters: Mode must be set before ResolveAndApply reads it, and the listener checks
        // Mode on every event.
        Mode = LoadMode();
        // With raise false, ThemeChanged still fires here when the resolved state is dark, because
        // IsDarkMode starts out false.
        ResolveAndApply(raise: false);
        RegisterSystemThemeListener();
    }

    /// <summary>切换外观模式并持久化，随即广播。</summary>
    public static void SetMode(ThemeMode mode)
    {
        Mode = mode;
        // The mode is persisted before resolving, so a failed write is swallowed and the change
        // still applies for this session.
        Save();
        ResolveAndApply(raise: true);
    }

    /// <summary>设置菜单中「外观」显示文案：跟随系统 / 浅色模式 / 深色模式。</summary>
    public static string ModeDisplayName(ThemeMode mode) => mode switch
    {
        ThemeMode.Light  => "浅色模式",
        ThemeMode.Dark   => "深色模式",
        _                => "跟随系统",
    };

    /// <summary>
    /// 解析 effective 主题并替换 brush。
    /// 内部统一入口：每次 ResolveAndApply 可选择是否广播。
    /// </summary>
    /// <param name="raise">true 时在改变后广播 ThemeChanged；
    /// false 时仅在深浅状态变化时广播。</param>
    private static void ResolveAndApply(bool raise)
    {
        // Captured before the switch overwrites IsDarkMode, so the else branch can tell whether
        // the light/dark state flipped.
        bool prev = IsDarkMode;
        IsDarkMode = Mode switch
        {
            ThemeMode.Light  => false,
            ThemeMode.Dark   => true,
            _ /* System */   => IsSystemDark(),
        };

        // Runs even when nothing changed, so every call replaces all brushes with new instances.
        ApplyResources();

        if (raise)
            RaiseThemeChanged();
        else if (prev != IsDarkMode)
            RaiseThemeChanged();
    }

    private static void RaiseThemeChanged()
    {
        // An exception from one subscriber is logged instead of reaching SetMode or the
        // dispatcher, but multicast invocation stops there, so later subscribers are skipped for
        // that change.
        try
        {
            ThemeChanged?.Invoke();
        }
        catch (Exception ex)
        {
            App.Log($"AppTheme: ThemeChanged handler error: {ex.Message}");
        }
    }

    /// <summary>
    /// 读注册表 AppsUseLightTheme：0 = 深色，1 = 浅色。
    /// 读取失败回退浅色。
    /// </summary>
    private static bool IsSystemDark()
    {
        // A missing key, a non-integer value or a registry exception all fall through to the light
        // result.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // AppsUseLightTheme：0 = 深色配色，1 = 浅色配色
            var value = key?.GetValue("AppsUseLightTheme");
            // Example: AppsUseLightTheme = 0 gives true (dark); 1 or any other integer gives
            // false.
            if (value is int i)
                return i == 0;
        }
        catch
        {
        }
        return false; // 默认浅色
    }

    /// <summary>
    /// 订阅 Windows 全局偏好变化事件。
    /// 仅在变更为 UserPreferenceCategory.General 时处理；
    /// 若当前是手动 Light/Dark 模式则忽略；切到 UI 线程写 brush + 广播。
    /// </summary>
    private static void RegisterSystemThemeListener()
    {
        // The flag is set before the subscription attempt, so a subscription that throws is not
        // retried on a later call.
        if (_systemListenerRegistered) return;
        _systemListenerRegistered = true;

        try
        {
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, args) =>
            {
                // Only the General category is handled; other categories leave the theme
                // unchanged.
                if (args.Category != Microsoft.Win32.UserPreferenceCategory.General) return;
                // Mode is checked on the raising thread at event time, so after
                // SetMode(Light/Dark) system changes are ignored entirely.
                if (Mode != ThemeMode.System) return; // 仅跟随系统模式需要重算

                // 切到 UI 线程；Application.Current 为 null 时丢弃
                var dispatcher = Application.Current?.Dispatcher;
                // BeginInvoke queues the work without waiting, because ApplyResources touches the
                // application's resource dictionary, which belongs to the UI thread.
                dispatcher?.BeginInvoke(() =>
                {
                    bool wasDark = IsDarkMode;
                    bool nowDark = IsSystemDark();
                    // A General change that leaves the Windows colour setting unchanged (for
                    // example another personalization setting) returns here without rewriting
                    // brushes or broadcasting.
                    if (nowDark == wasDark) return;

                    IsDarkMode = nowDark;
                    ApplyResources();
                    RaiseThemeChanged();
                });
            };
        }
        catch (Exception ex)
        {
            App.Log($"AppTheme: register system theme listener failed: {ex.Message}");
        }
    }

    /// <summary>从本地文件读持久化外观模式；不存在或损坏时返回 System。</summary>
    private static ThemeMode LoadMode()
    {
        try
        {
            if (!File.Exists(ThemePath))
                return ThemeMode.System;

            // A missing file, malformed JSON, or a "mode" value that is not a string all throw
            // into the catch, which returns System.
            var root = JsonDocument.Parse(File.ReadAllText(ThemePath)).RootElement;
            if (root.TryGetProperty("mode", out var modeEl))
            {
                // Strings are matched case-sensitively: "Dark" or "system" both become System, as
                // does any unknown value.
                return modeEl.GetString() switch
                {
                    "light" => ThemeMode.Light,
                    "dark"  => ThemeMode.Dark,
                    _       => ThemeMode.System,
                };
            }

            // 兼容旧版 theme.json：{"darkMode": true/false}
            if (root.TryGetProperty("darkMode", out var dark))
                return dark.ValueKind == JsonValueKind.True ? ThemeMode.Dark : ThemeMode.System;

            return ThemeMode.System;
        }
        catch { return ThemeMode.System; }
    }

    /// <summary>把 Mode 写回 theme.json；同一路径保持旧文件名以实现平滑迁移。</summary>
    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ThemePath)!);
            // Writes only the mode field, so the next save replaces an old {"darkMode": ...} file
            // with, for example, {"mode":"dark"}.
            string m = Mode switch
            {
                ThemeMode.Light => "light",
                ThemeMode.Dark  => "dark",
                _ => "system",
            };
            File.WriteAllText(ThemePath, JsonSerializer.Serialize(new { mode = m }));
        }
        catch { }
    }

    /// <summary>
    /// 确保 Application.Current.Resources 中已注册对应 key，
    /// 且 brush 实例切换成当前 isDark 下的单实例（单一真相源）。
    /// 替换实例而非原地修改 —— 已经把旧 brush 当作 DynamicResource 持有的位置会立刻看到新值。
    /// </summary>
    private static void ApplyResources()
    {
        // Without a running Application there is nothing to update; IsDarkMode has still been set
        // by the caller.
        if (Application.Current?.Resources is not ResourceDictionary res) return;

        // 主色 / 语义
        SetBrush(res, "PrimaryBrush",       IsDarkMode ? "#4DA3FF" : "#438FD0");
        SetBrush(res, "PrimaryHoverBrush",  IsDarkMode ? "#66A9FF" : "#3988CC");
        SetBrush(res, "SuccessBrush",       IsDarkMode ? "#2ED573" : "#20B56A");
        SetBrush(res, "DangerBrush",        IsDarkMode ? "#FF6B6B" : "#E45B65");
        SetBrush(res, "WarningBrush",       IsDarkMode ? "#F59E0B" : "#D97706");

        // 基础配色
        SetBrush(res, "BackgroundBrush",       IsDarkMode ? "#99111722" : "#99F3F6FB");
        SetBrush(res, "WindowBgBrush",         IsDarkMode ? "#111722" : "#F3F6FB");
        SetBrush(res, "CardBrush",             IsDarkMode ? "#CC1D2836" : "#E6FFFFFF");
        SetBrush(res, "CardBorderBrush",       IsDarkMode ? "#35415A" : "#DCE5F0");
        SetBrush(res, "ChipBgBrush",           IsDarkMode ? "#232E3E" : "#EDF0F5");
        SetBrush(res, "TextPrimaryBrush",      IsDarkMode ? "#E6EDF3" : "#1D2939");
        SetBrush(res, "TextSecondaryBrush",    IsDarkMode ? "#AAB6C4" : "#475467");
        SetBrush(res, "TextTertiaryBrush",     IsDarkMode ? "#6F7C8E" : "#667085");
        SetBrush(res, "PlaceholderBrush",      IsDarkMode ? "#6F7C8E" : "#98A2B3");
        SetBrush(res, "InputBgBrush",          IsDarkMode ? "#232E3E" : "#EFF2F7");
        SetBrush(res, "InputBorderBrush",      IsDarkMode ? "#334155" : "#E2E8F0");
        SetBrush(res, "FieldBgBrush",          IsDarkMode ? "#1C2634" : "#FFFFFF");
        SetBrush(res, "FieldBorderBrush",      IsDarkMode ? "#334155" : "#EFF0F3");
        SetBrush(res, "DividerBrush",          IsDarkMode ? "#2A3442" : "#E2E8F0");
        SetBrush(res, "ProgressTrackBrush",    IsDarkMode ? "#2A3442" : "#E8EAED");

        // 标签组
        SetBrush(res, "TagIndigoBgBrush",      IsDarkMode ? "#1E3A5F" : "#EEF2FF");
        SetBrush(res, "TagIndigoTextBrush",    IsDarkMode ? "#4DA3FF" : "#4F46E5");
        SetBrush(res, "TagPurpleBgBrush",      IsDarkMode ? "#2A1A4F" : "#F3E8FF");
        SetBrush(res, "TagPurpleTextBrush",    IsDarkMode ? "#A78BFA" : "#7C3AED");
        SetBrush(res, "FlagBgBrush",           IsDarkMode ? "#2A3442" : "#F3F4F6");
        SetBrush(res, "SignalBgBrush",         IsDarkMode ? "#3F4A5A" : "#E5E7EB");

        // 信号强度线色：固定三色，不随系统配色变化
        SetBrush(res, "SignalGreenBrush",      "#22C55E");
        SetBrush(res, "SignalOrangeBrush",     "#F59E0B");
        SetBrush(res, "SignalRedBrush",        "#EF4444");

        // 导航
        SetBrush(res, "NavSelectedBrush",      IsDarkMode ? "#9CCBFF" : "#3988CC");
        SetBrush(res, "NavUnselectedBrush",    IsDarkMode ? "#8494A9" : "#697586");
        SetBrush(res, "NavBgBrush",            IsDarkMode ? "#A6161F2A" : "#F2FFFFFF");
        SetBrush(res, "GlassNavBackgroundBrush", IsDarkMode ? "#A6161F2A" : "#F2FFFFFF");
        SetBrush(res, "GlassNavHighlightBrush",   IsDarkMode ? "#24FFFFFF" : "#2EFFFFFF");
        SetBrush(res, "GlassNavBorderBrush",      IsDarkMode ? "#2EFFFFFF" : "#E6FFFFFF");
        SetBrush(res, "GlassPillTopBrush",        IsDarkMode ? "#4A628FC7" : "#D9E5F1FF");
        SetBrush(res, "GlassPillBottomBrush",     IsDarkMode ? "#2E628FC7" : "#B3DCEEFF");
        SetBrush(res, "GlassNavSelectedIconBrush", IsDarkMode ? "#9CCBFF" : "#3988CC");
        SetBrush(res, "GlassNavUnselectedIconBrush", IsDarkMode ? "#8494A9" : "#697586");

        // 兼容旧名称，后续控件可平滑迁移到语义名。
        SetBrush(res, "GlowBlueSoftBrush",     IsDarkMode ? "#1E3A5F" : "#E5F1FF");
        SetBrush(res, "AccentLightBlueBrush",  IsDarkMode ? "#1E3A5F" : "#DCEEFF");
        SetBrush(res, "BlueSoftBrush",         IsDarkMode ? "#5C8FD6" : "#76B7E8");
        SetBrush(res, "CardStrokeBrush",       IsDarkMode ? "#35415A" : "#DCE5F0");

        // Color（非 Brush）：阴影颜色
        res["GlassNavShadowColor"] = IsDarkMode
            ? (Color)ColorConverter.ConvertFromString("#66000000")
            : (Color)ColorConverter.ConvertFromString("#3D7B8AA0");
        res["GlassCardShadowColor"] = IsDarkMode
            ? (Color)ColorConverter.ConvertFromString("#00000000")
            : (Color)ColorConverter.ConvertFromString("#14000000");

        // VIP 区
        SetBrush(res, "VipGoldBrush",          IsDarkMode ? "#D4A94E" : "#DAA500");
        SetBrush(res, "VipCardBrush",          IsDarkMode ? "#2A1A08" : "#FFF8E1");
        SetBrush(res, "VipCardBorderBrush",    IsDarkMode ? "#4A3820" : "#33B8860B");
        SetBrush(res, "VipTitleBrush",         IsDarkMode ? "#FFE4A0" : "#5C3D00");
        SetBrush(res, "VipSubtitleBrush",      IsDarkMode ? "#D4A94E" : "#8B6914");
        SetBrush(res, "VipChipBgBrush",        IsDarkMode ? "#3A2A10" : "#33FFE4A0");
        SetBrush(res, "VipUidBorderBrush",     IsDarkMode ? "#D4A94E" : "#B8860B");
        SetBrush(res, "VipUidBgBrush",         IsDarkMode ? "#2A1A08" : "#FFFFFF");
        SetBrush(res, "VipUidTextBrush",       IsDarkMode ? "#D4A94E" : "#B8860B");
        SetBrush(res, "VipIconBgBrush",        IsDarkMode ? "#4A3820" : "#66FFE4A0");
        SetBrush(res, "VipIconBorderBrush",    IsDarkMode ? "#55D97706" : "#55B8860B");

        // 状态卡图标色
        SetBrush(res, "InfoIconBgBrush",       IsDarkMode ? "#1E3A5F" : "#F0F4FF");
        SetBrush(res, "SuccessIconBgBrush",    IsDarkMode ? "#1A3A28" : "#E8FFF0");
        SetBrush(res, "WarningIconBgBrush",    IsDarkMode ? "#3A2F1E" : "#FFF8E1");
        SetBrush(res, "DangerIconBgBrush",     IsDarkMode ? "#5C1A1A" : "#FEF2F2");

        // 多场景
        SetBrush(res, "ButtonSecondaryBgBrush",   IsDarkMode ? "#232E3E" : "#F1F5F9");
        SetBrush(res, "ButtonSecondaryHoverBrush", IsDarkMode ? "#2A3442" : "#E2E8F0");
        SetBrush(res, "TitleBtnHoverBrush",        IsDarkMode ? "#33FFFFFF" : "#3388898C");
        SetBrush(res, "TitleIconHoverBrush",       IsDarkMode ? "#F2F6FA" : "#333333");
    }

    private static void SetBrush(ResourceDictionary res, string key, string color)
    {
        // A new brush is created on every call, and ColorConverter throws on an invalid colour
        // string, which would stop ApplyResources part-way through the list.
        res[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    /// <summary>按键名获取当前主题的画刷资源（自绘控件统一入口）。</summary>
    public static Brush GetBrush(string key)
        => Application.Current?.Resources[key] as Brush ?? Brushes.Transparent;

    /// <summary>
    /// Returns hex text matching PrimaryBrush, SuccessBrush, DangerBrush and TextTertiaryBrush for
    /// the current mode. Every other tone falls back to the tertiary grey.
    /// </summary>
    public static string StatusHex(StatusTone tone) =>
        tone switch
        {
            StatusTone.Primary => IsDarkMode ? "#4DA3FF" : "#438FD0",
            StatusTone.Success => IsDarkMode ? "#2ED573" : "#20B56A",
            StatusTone.Error => IsDarkMode ? "#FF6B6B" : "#E45B65",
            _ => IsDarkMode ? "#6F7C8E" : "#667085",
        };

    /// <summary>
    /// Connecting, Primary and Error share the blue gradient, Connected gets green, and every other
    /// kind gets neutral grey. A new brush is built on each call, so callers should fetch it again
    /// after ThemeChanged.
    /// </summary>
    public static Brush ConnectButtonBrush(ConnectVisualKind kind)
    {
        var (start, center, end) = kind switch
        {
            ConnectVisualKind.Connecting or ConnectVisualKind.Primary or ConnectVisualKind.Error
                => IsDarkMode
                    ? ("#1E3858", "#4DA3FF", "#1F6FE5")
                    : ("#EAF4FF", "#8FC2FF", "#5B9EFF"),
            ConnectVisualKind.Connected
                => IsDarkMode
                    ? ("#22472E", "#2ED573", "#159947")
                    : ("#E8FFF0", "#8FE9AE", "#55D47F"),
            _ => IsDarkMode
                    ? ("#2A3442", "#3A4758", "#202936")
                    : ("#F2F7FF", "#D2E2F5", "#B7C9DE"),
        };

        return BuildGradient(start, center, end);
    }

    /// <summary>
    /// Uses the same kind grouping as ConnectButtonBrush, so the text colour stays paired with its
    /// gradient.
    /// </summary>
    public static Brush ConnectForegroundBrush(ConnectVisualKind kind) =>
        Solid(kind switch
        {
            ConnectVisualKind.Connecting or ConnectVisualKind.Primary or ConnectVisualKind.Error
                => IsDarkMode ? "#D8ECFF" : "#1F6FE5",
            ConnectVisualKind.Connected => IsDarkMode ? "#C9FFE0" : "#158A42",
            _ => IsDarkMode ? "#C6D0DD" : "#4F5966",
        });

    /// <summary>
    /// Same hex as WindowBgBrush for each mode; BaseCard is CardBrush's colour without the alpha
    /// prefix.
    /// </summary>
    public static string BaseBackground => IsDarkMode ? "#111722" : "#F3F6FB";

    public static string BaseCard => IsDarkMode ? "#1D2836" : "#FFFFFF";

    /// <summary>
    /// Identical to BaseBackground in both modes; only ConnectedCard differs from its Base
    /// counterpart.
    /// </summary>
    public static string ConnectedBackground => IsDarkMode ? "#111722" : "#F3F6FB";

    public static string ConnectedCard => IsDarkMode ? "#1A3A28" : "#E8F5EE";

    private static LinearGradientBrush BuildGradient(string start, string center, string end)
    {
        // StartPoint (0,0) to EndPoint (0,1) runs the gradient top to bottom.
        var brush = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(0, 1),
        };
        brush.GradientStops.Add(new GradientStop(Parse(start), 0));
        // The centre colour sits slightly below the midpoint, at 52% of the height.
        brush.GradientStops.Add(new GradientStop(Parse(center), 0.52));
        brush.GradientStops.Add(new GradientStop(Parse(end), 1));
        return brush;
    }

    private static SolidColorBrush Solid(string hex) => new(Parse(hex));

    private static System.Windows.Media.Color Parse(string hex) =>
        (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);
}
