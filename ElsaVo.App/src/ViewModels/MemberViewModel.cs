/*
 * Shows the account's membership status and traffic usage, and keeps the last shown values in a
 * JSON file under local app data so a restart can show them before the network call finishes. The
 * constructor restores that cache, and EnsureLoaded then starts a single load. The refresh and
 * activate commands clear the loaded flag and reload. LoadStatus registers through the auth
 * service, fetches the status, turns it into display strings through UpdateStatus and writes the
 * cache; a ban thrown as an exception is shown and cached like a ban flag in the response. An
 * empty Uid stands for "no cached data", which decides whether a loading indicator and failure
 * text replace what is on screen.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElsaVo.Core.Api;
using ElsaVo.Core.Interfaces;
using ElsaVo.Core.Models;

namespace ElsaVo.App.ViewModels;

public partial class MemberViewModel : ObservableObject
{
    private readonly IAuthService _authService;
    /// <summary>
    /// Guards EnsureLoaded so only its first call loads and later calls return at once.
    /// </summary>
    private bool _loaded;

    [ObservableProperty] private string _uid = "";
    [ObservableProperty] private string _statusText = "点击刷新加载";
    [ObservableProperty] private StatusTone _statusTone = StatusTone.Neutral;

    /// <summary>
    /// Derived from the tone rather than stored, so a theme switch can change the shown colour
    /// without touching the tone.
    /// </summary>
    public string StatusColor => AppTheme.StatusHex(StatusTone);

    partial void OnStatusToneChanged(StatusTone value) => OnPropertyChanged(nameof(StatusColor));
    [ObservableProperty] private string _expireText = "";
    [ObservableProperty] private string _uploadText = "0 B";
    [ObservableProperty] private string _downloadText = "0 B";
    [ObservableProperty] private string _totalUsedText = "0 B";
    [ObservableProperty] private string _totalLimitText = "0 B";
    [ObservableProperty] private string _remainingText = "0 B";
    [ObservableProperty] private string _usagePercent = "0%";
    [ObservableProperty] private double _usageProgress;
    [ObservableProperty] private string _activationCode = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _refreshResult = "";

    public MemberViewModel(IAuthService authService)
    {
        _authService = authService;
        // ThemeChanged carries no arguments, so the handler only re-announces StatusColor and
        // bindings read the colour again for the new theme.
        AppTheme.ThemeChanged += () => OnPropertyChanged(nameof(StatusColor));
        // Runs synchronously, so cached values are already in the properties before any
        // EnsureLoaded call.
        LoadFromCache();
    }

    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElsaVo", "member_cache.json");

    private void LoadFromCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return;
            var json = File.ReadAllText(CachePath);
            var cache = JsonSerializer.Deserialize<MemberCache>(json);
            // A missing file returns above and malformed JSON throws into the catch, so this
            // covers a file holding a JSON null; the defaults stay in place.
            if (cache == null) return;

            Uid = cache.Uid ?? "";
            StatusText = cache.StatusText ?? "点击刷新加载";
            // The cache stores the colour string, not the tone, so it is mapped back here; an
            // unrecognised string gives Neutral.
            StatusTone = ToneFromHex(cache.StatusColor);
            ExpireText = cache.ExpireText ?? "";
            UploadText = cache.UploadText ?? "0 B";
            DownloadText = cache.DownloadText ?? "0 B";
            TotalUsedText = cache.TotalUsedText ?? "0 B";
            TotalLimitText = cache.TotalLimitText ?? "0 B";
            RemainingText = cache.RemainingText ?? "0 B";
            UsagePercent = cache.UsagePercent ?? "0%";
            UsageProgress = cache.UsageProgress;
            App.Log($"MemberVM: loaded cache uid={Uid} status={StatusText}");
            // 封禁状态过期检查：如果缓存超过 5 分钟，重置状态让用户重新刷新
            if (StatusText.Contains("封禁") && cache.SavedAt > 0)
            {
                // Example: saved at 1000 and now 1400 gives an age of 400, which is over 300, so
                // the ban text is reset; a cache without SavedAt reads as 0 and skips this check.
                var age = DateTimeOffset.Now.ToUnixTimeSeconds() - cache.SavedAt;
                if (age > 300)
                {
                    App.Log($"MemberVM: ban cache expired ({age}s), clearing");
                    StatusText = "点击刷新加载";
                    StatusTone = StatusTone.Neutral;
                    // Uid and the traffic values are kept, so the next LoadStatus still treats the
                    // cache as present.
                    ExpireText = "";
                }
            }
        }
        catch (Exception ex)
        {
            // Properties assigned before the failure keep their new values and the rest keep their
            // defaults.
            App.Log("MemberVM cache load error: " + ex.Message);
        }
    }

    private void SaveToCache()
    {
        try
        {
            var dir = Path.GetDirectoryName(CachePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var cache = new MemberCache
            {
                Uid = Uid,
                StatusText = StatusText,
                StatusColor = StatusColor,
                ExpireText = ExpireText,
                UploadText = UploadText,
                DownloadText = DownloadText,
                TotalUsedText = TotalUsedText,
                TotalLimitText = TotalLimitText,
                RemainingText = RemainingText,
                UsagePercent = UsagePercent,
                UsageProgress = UsageProgress,
                SavedAt = DateTimeOffset.Now.ToUnixTimeSeconds(),
            };
            var json = JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(CachePath, json);
            App.Log("MemberVM: cache saved");
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the displayed values are unaffected.
            App.Log("MemberVM cache save error: " + ex.Message);
        }
    }

    /// <summary>
    /// Mirrors the displayed properties; the strings are nullable, so absent JSON properties load
    /// as null and fall back to defaults in LoadFromCache.
    /// </summary>
    private class MemberCache
    {
        public string? Uid { get; set; }
        public string? StatusText { get; set; }
        public string? StatusColor { get; set; }
        public string? ExpireText { get; set; }
        public string? UploadText { get; set; }
        public string? DownloadText { get; set; }
        public string? TotalUsedText { get; set; }
        public string? TotalLimitText { get; set; }
        public string? RemainingText { get; set; }
        public string? UsagePercent { get; set; }
        public double UsageProgress { get; set; }
        /// <summary>
        /// Unix seconds at write time, read only by the ban expiry check.
        /// </summary>
        public long SavedAt { get; set; }
    }

    public async Task EnsureLoaded()
    {
        if (_loaded) return;
        // Set before the await, so a second call made while loading returns instead of starting a
        // parallel load.
        _loaded = true;

        // Only show loading if no cache is available
        if (string.IsNullOrEmpty(Uid))
        {
            StatusText = "加载中...";
            StatusTone = StatusTone.Neutral;
        }

        await LoadStatus();
    }

    private async Task LoadStatus()
    {
        // Captured before the auth call overwrites Uid; it decides whether the spinner shows and
        // whether a failure replaces the cached text.
        bool hadCache = !string.IsNullOrEmpty(Uid);

        try
        {
            App.Log("MemberVM: loading...");
            if (!hadCache) IsLoading = true;

            await _authService.EnsureRegisteredAsync();
            Uid = _authService.Uid ?? "";
            App.Log("MemberVM: uid=" + Uid);

            var status = await _authService.GetStatusAsync();
            App.Log($"MemberVM: status OK, totalUsed={status.TotalUsed}, totalLimit={status.TotalBytesLimit}, upload={status.UploadBytes}, download={status.DownloadBytes}");
            UpdateStatus(status);
            // The file is rewritten only after a successful fetch or a ban, so other failures
            // leave the previous cache.
            SaveToCache();
        }
        catch (Exception ex)
        {
            App.Log("MemberVM error: " + ex.Message);
            // The ban is cached so it shows on the next start, subject to the five-minute check in
            // LoadFromCache.
            if (ex is BanException bex)
            {
                StatusText = "账号已被封禁";
                StatusTone = StatusTone.Error;
                ExpireText = FormatBanText(bex.BannedUntil, bex.BanReason);
                SaveToCache();
            }
            else if (!hadCache)
            {
                StatusText = "加载失败，点击刷新重试";
                StatusTone = StatusTone.Error;
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static string FormatBanText(long bannedUntil, string? banReason)
    {
        // A bannedUntil of 0 or less yields the permanent text; a positive value is shown as local
        // time to the minute.
        var endText = bannedUntil > 0
            ? DateTimeOffset.FromUnixTimeSeconds(bannedUntil).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
            : "永久";
        var reasonText = string.IsNullOrWhiteSpace(banReason) ? "未提供" : banReason;
        return $"封禁至 {endText}\n原因: {reasonText}";
    }

    /// <summary>
    /// 缓存里可能存的是旧版 hex 字符串（如 "#006CFF"），转成新 tone 以保证切主题生效。
    /// </summary>
    private static StatusTone ToneFromHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return StatusTone.Neutral;
        // Trimmed and lowercased, so stored case and whitespace do not affect the match.
        switch (hex.Trim().ToLowerInvariant())
        {
            case "#ef4444": case "#ff6b6b":
                return StatusTone.Error;
            case "#00a747": case "#00b84d": case "#2ed573": case "#158a42":
                return StatusTone.Success;
            case "#006cff": case "#4da3ff":
                return StatusTone.Primary;
            default:
                return StatusTone.Neutral;
        }
    }

    private void UpdateStatus(StatusResponse status)
    {
        // Branch order sets precedence: a ban outranks expiry, and expiry outranks an expiry time.
        // The expired branch leaves ExpireText as it was.
        if (status.Banned)
        {
            StatusText = "账号已被封禁";
            StatusTone = StatusTone.Error;
            ExpireText = FormatBanText(status.BannedUntil, status.BanReason);
        }
        else if (status.Expired)
        {
            StatusText = "会员已过期";
            StatusTone = StatusTone.Error;
        }
        else if (status.ExpireAt > 0)
        {
            StatusText = "已激活";
            StatusTone = StatusTone.Success;
            ExpireText = $"到期: {DateTimeOffset.FromUnixTimeSeconds(status.ExpireAt).LocalDateTime:yyyy-MM-dd HH:mm}";
        }
        else
        {
            StatusText = "未激活";
            StatusTone = StatusTone.Neutral;
            ExpireText = "点击下方激活码激活";
        }

        UploadText = VpnApiClient.FormatTraffic(status.UploadBytes);
        DownloadText = VpnApiClient.FormatTraffic(status.DownloadBytes);
        TotalUsedText = VpnApiClient.FormatTraffic(status.TotalUsed);

        // Example: a 10 GB limit with 2.5 GB used gives 25.0% and 7.5 GB left; with 12 GB used the
        // text reads 120.0%, the remainder is 0 and the progress is capped at 100.
        if (status.TotalBytesLimit > 0)
        {
            TotalLimitText = VpnApiClient.FormatTraffic(status.TotalBytesLimit);
            RemainingText = VpnApiClient.FormatTraffic(Math.Max(0, status.TotalBytesLimit - status.TotalUsed));
            // The check above guarantees a nonzero divisor; the cast makes this floating-point
            // division.
            var pct = (double)status.TotalUsed / status.TotalBytesLimit * 100.0;
            UsagePercent = $"{pct:F1}%";
            UsageProgress = Math.Min(100, pct);
        }
        else
        {
            TotalLimitText = "无限制";
            RemainingText = "无限制";
            UsagePercent = "无限制";
            UsageProgress = 0;
        }
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // A blank code does nothing and sets no message.
        if (string.IsNullOrWhiteSpace(ActivationCode)) return;
        try
        {
            RefreshResult = ""; // 先清空再设，确保相同结果也能再次提示
            IsLoading = true;
            await _authService.ActivateAsync(ActivationCode);
            // Cleared only after the call returns, so a rejected code stays in the box for
            // editing.
            ActivationCode = "";
            _loaded = false;
            // LoadStatus catches its own exceptions, so anything reaching the catch below comes
            // from the auth service's ActivateAsync.
            await LoadStatus();
            RefreshResult = "激活成功";
        }
        catch (Exception ex)
        {
            StatusText = "激活失败: " + ex.Message;
            StatusTone = StatusTone.Error;
            // The same text goes to both properties, so the status line and the one-off result
            // message agree.
            RefreshResult = "激活失败: " + ex.Message;
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        bool hadCache = !string.IsNullOrEmpty(Uid);
        try
        {
            RefreshResult = ""; // 先清空再设，确保相同结果也能再次提示
            IsLoading = true;
            _loaded = false;
            await LoadStatus();
            // The outcome is read back from StatusText; only the exact failure text set by
            // LoadStatus counts as a failed refresh.
            RefreshResult = StatusText != "加载失败，点击刷新重试" ? "刷新成功" : "刷新失败，请重试";
        }
        finally { IsLoading = false; }
    }
}
