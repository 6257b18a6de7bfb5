/*
 * Applies Windows DWM window styling to WPF windows: dark title bar, rounded corners, border
 * colour and a translucent backdrop. It picks the calls to make from the OS build number, which
 * RtlGetVersion reads once and caches. ApplyMicaEffect defers all work to SourceInitialized,
 * because the native window handle exists only from then on. Builds that qualify for the backdrop
 * attribute get a DWM system backdrop. Older builds from the 1803 threshold get acrylic through
 * SetWindowCompositionAttribute. UpdateDarkMode re-sends the dark flag for a live window and
 * refreshes the acrylic tint only where the acrylic path was used.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ElsaVo.App;

public static class DwmHelper
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMSBT_DISABLE = 1;
    private const int DWMSBT_MAINWINDOW = 2;
    private const int DWMSBT_TABBEDWINDOW = 3;
    private const int DWMSBT_TRANSIENTWINDOW = 4;
    private const int DWMWCP_ROUND = 2;

    private const int ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;
    private const int WCA_ACCENT_POLICY = 19;

    /// <summary>
    /// Sequential layout keeps field order and size as the native accent structure expects when
    /// marshalled by EnableAcrylic.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }

    /// <summary>
    /// Passed by ref to SetWindowCompositionAttribute; Data must point at unmanaged memory holding
    /// an AccentPolicy of SizeOfData bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicyData
    {
        public int Attribute;
        public IntPtr Data;
        public int SizeOfData;
    }

    [DllImport("dwmapi.dll", CharSet = CharSet.Unicode)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    [DllImport("dwmapi.dll", CharSet = CharSet.Unicode)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref uint attrValue, int attrSize);

    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref AccentPolicyData data);

    [DllImport("ntdll.dll")]
    private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOEXW lpVersionInformation);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RTL_OSVERSIONINFOEXW
    {
        public uint dwOSVersionInfoSize;
        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public uint dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
    }

    /// <summary>
    /// -1 means "not yet queried"; 0 means the query failed, which makes every build check below
    /// false.
    /// </summary>
    private static int _winBuild = -1;

    private static int WinBuild
    {
        get
        {
            // The build is read once per process; later reads return the cached value.
            if (_winBuild >= 0) return _winBuild;
            try
            {
                var info = new RTL_OSVERSIONINFOEXW();
                info.dwOSVersionInfoSize = (uint)Marshal.SizeOf<RTL_OSVERSIONINFOEXW>();
                var status = RtlGetVersion(ref info);
                if (status == 0)
                    _winBuild = (int)info.dwBuildNumber;
                else
                    _winBuild = 0;
            }
            catch { _winBuild = 0; }
            return _winBuild;
        }
    }

    private static bool IsWin11Build22621OrHigher => WinBuild >= 22621;

    private static bool IsWin11 => WinBuild >= 22000;

    private static bool IsWin101803OrHigher => WinBuild >= 17134;

    public static void ApplyMicaEffect(Window window)
    {
        // Must be called before the window's handle is created; on a window that is already
        // initialized, the handler never runs.
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
                return;

            App.Log($"DwmHelper: WinBuild={WinBuild}, Is11={IsWin11}, Is11_22H2={IsWin11Build22621OrHigher}");

            // Reads AppTheme.IsDarkMode when the handle is created, so AppTheme.Load must have run
            // first; later theme changes need UpdateDarkMode.
            int isDark = AppTheme.IsDarkMode ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref isDark, sizeof(int));

            if (IsWin11)
            {
                int cornerPref = DWMWCP_ROUND;
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPref, sizeof(int));
            }

            if (IsWin11)
            {
                uint borderColor = 0;
                DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref borderColor, sizeof(uint));
            }

            if (IsWin11Build22621OrHigher)
            {
                // Mica (Win11 22H2+)
                int backdropType = DWMSBT_MAINWINDOW;
                var hr = DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdropType, sizeof(int));
                App.Log($"DwmHelper: Mica HRESULT={hr}");
                // A non-zero HRESULT means the main-window backdrop was refused, so a second
                // backdrop type is tried once and its result is logged.
                if (hr != 0)
                {
                    // Fallback: Acrylic
                    backdropType = DWMSBT_TABBEDWINDOW;
                    hr = DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdropType, sizeof(int));
                    App.Log($"DwmHelper: Acrylic fallback HRESULT={hr}");
                }
            }
            else if (IsWin101803OrHigher)
            {
                // Acrylic via SetWindowCompositionAttribute
                EnableAcrylic(hwnd, isDark == 1);
                App.Log("DwmHelper: Acrylic applied via SetWindowCompositionAttribute");
            }

            // Builds below 22000, including an unknown build (0), get corner preference 1 instead
            // of DWMWCP_ROUND.
            if (!IsWin11)
            {
                int cornerPref = 1;
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPref, sizeof(int));
            }
        };
    }

    private static void EnableAcrylic(IntPtr hwnd, bool dark)
    {
        var accent = new AccentPolicy
        {
            AccentState = ACCENT_ENABLE_ACRYLICBLURBEHIND,
            AccentFlags = 0x02,
            GradientColor = dark ? 0x01000000 : 0x01FFFFFF,
        };

        int accentSize = Marshal.SizeOf(accent);
        // The unmanaged buffer lives only for the duration of the call and is freed in finally
        // even if marshalling or the call throws.
        IntPtr accentPtr = Marshal.AllocHGlobal(accentSize);
        try
        {
            Marshal.StructureToPtr(accent, accentPtr, false);
            var data = new AccentPolicyData
            {
                Attribute = WCA_ACCENT_POLICY,
                Data = accentPtr,
                SizeOfData = accentSize,
            };
            SetWindowCompositionAttribute(hwnd, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(accentPtr);
        }
    }

    /// <summary>
    /// Works only on a window whose handle already exists; before SourceInitialized it does
    /// nothing. It is not tied to ThemeChanged, so a caller must invoke it.
    /// </summary>
    public static void UpdateDarkMode(Window window, bool dark)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
            return;

        int isDark = dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref isDark, sizeof(int));

        // Re-tints acrylic only for builds between the 1803 threshold and 22621, the range where
        // ApplyMicaEffect used EnableAcrylic.
        if (IsWin101803OrHigher && !IsWin11Build22621OrHigher)
        {
            EnableAcrylic(hwnd, dark);
        }
    }
}
