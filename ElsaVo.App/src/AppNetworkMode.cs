/*
 * Stores the user's network mode (split routing or global) in a small JSON file and shares it
 * app-wide. App.OnStartup calls Load once before building services; SetMode then updates the
 * in-memory value, writes it to disk and raises ModeChanged.
 */
using System.IO;
using System.Text.Json;
using ElsaVo.Core.Models;

namespace ElsaVo.App;

/// <summary>
/// 网络模式持久化与检测 — 管理智能分流/全局模式的状态
/// </summary>
public static class AppNetworkMode
{
    /// <summary>
    /// Stored beside app.log under the ElsaVo folder in LocalApplicationData, so the mode is per
    /// Windows user.
    /// </summary>
    private static readonly string ModePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElsaVo", "network_mode.json");

    /// <summary>当前网络模式（默认 BypassChina）</summary>
    public static NetworkMode CurrentMode { get; private set; } = NetworkMode.BypassChina;

    /// <summary>模式变更时触发</summary>
    public static event Action? ModeChanged;

    /// <summary>从文件读取持久化的模式</summary>
    public static void Load()
    {
        try
        {
            if (File.Exists(ModePath))
            {
                var json = JsonDocument.Parse(File.ReadAllText(ModePath));
                if (json.RootElement.TryGetProperty("mode", out var modeProp))
                {
                    // Only the exact string "bypass_china" maps to BypassChina; "global", a
                    // misspelling or a JSON null all give Global, while a non-string value throws
                    // and lands in the catch.
                    CurrentMode = modeProp.GetString() == "bypass_china"
                        ? NetworkMode.BypassChina
                        : NetworkMode.Global;
                }
            }
        }
        catch
        {
            // A corrupt or unreadable file resets to the default; a missing file leaves
            // CurrentMode untouched.
            CurrentMode = NetworkMode.BypassChina;
        }
    }

    /// <summary>设置模式并持久化</summary>
    public static void SetMode(NetworkMode mode)
    {
        // Repeating the current mode skips both the file write and the event.
        if (CurrentMode == mode) return;
        CurrentMode = mode;
        Save();
        ModeChanged?.Invoke();
    }

    /// <summary>将当前模式写入文件</summary>
    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ModePath)!);
            var modeStr = CurrentMode == NetworkMode.BypassChina ? "bypass_china" : "global";
            // Write failures are swallowed, so the new mode lasts only for this session.
            File.WriteAllText(ModePath, JsonSerializer.Serialize(new { mode = modeStr }));
        }
        catch { }
    }

    /// <summary>模式显示名称</summary>
    public static string DisplayName(NetworkMode mode) =>
        mode == NetworkMode.BypassChina ? "智能分流" : "全局模式";

    /// <summary>模式提示文字</summary>
    public static string DisplayDescription(NetworkMode mode) =>
        mode == NetworkMode.BypassChina ? "中国网站直连，国外网站走代理" : "所有流量都走代理";
}
