/*
 * Holds the VPN connection state as observable properties, maps each state to a status text and
 * forwards changes through StateChanged and TrafficChanged. UpdateState is the single entry for
 * state reports and numbers every report under a lock. A Disconnected or Error that arrives while
 * Connected, within 800 ms of the previous transition, is held back. A background task applies it
 * one second later only if no newer report was numbered in the meantime. UpdateTraffic turns
 * cumulative byte counters into per-sample deltas.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElsaVo.Core.Interfaces;
using ElsaVo.Core.Models;

namespace ElsaVo.Core.Vpn;

/// <summary>
/// VPN 状态管理器
/// </summary>
public partial class VpnStateManager : ObservableObject, IVpnStateService
{
    [ObservableProperty]
    private VpnState _currentState = VpnState.Idle;

    [ObservableProperty]
    private string _stateText = "未连接";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private TrafficData _traffic = new();

    /// <summary>
    /// Disconnecting counts as inactive, so this flag drops as soon as teardown starts.
    /// </summary>
    public bool IsVpnActive => CurrentState is VpnState.Connected or VpnState.Connecting or VpnState.Reconnecting;
    public bool IsConnected => CurrentState == VpnState.Connected;

    public event Action<VpnState>? StateChanged;
    public event Action<TrafficData>? TrafficChanged;

    /// <summary>
    /// 保护事件序号分配与延迟检查的锁。
    /// </summary>
    private readonly object _stateLock = new();

    /// <summary>上一次状态转换的时间戳</summary>
    private DateTime _lastTransitionTime = DateTime.MinValue;

    /// <summary>
    /// 状态抖动窗口：某些网络切换场景（如 ICS 启动时微软底层驱动短暂重置 TUN 设备）会让 sing-box
    /// 进程保持 Running、但原生层通过 SetEvent 反复广播 Disconnected，导致 UI 与托盘
    /// 在"已连接"和"已断开"之间快速闪烁。在窗口期内收到断开，延迟一次再做真实性校验：
    /// 若延迟后状态仍是 Connected 且中间未收到任何其他事件，说明确实断了，再广播；否则丢弃。
    /// 这样不会损失任何真实断连，也不会让真实断连被识别为"闪烁"。
    /// </summary>
    private static readonly TimeSpan DebounceWindow = TimeSpan.FromMilliseconds(800);
    private static readonly TimeSpan DebounceRecheckDelay = TimeSpan.FromMilliseconds(1000);
    /// <summary>
    /// Caps how many disconnects in a row can be deferred since the last applied transition; with
    /// the count at 3, the next one is applied at once.
    /// </summary>
    private const int MaxRapidTransitions = 3;
    private int _rapidTransitionCount; // 防止极端情况下的无限抖动

    // 全局事件序号：让迟到的延迟检查看得见"中间这段时间又发生过什么"。
    // 注意：不能用 _currentState == Connected 判定"是否有新事件"，
    // 因为快速断→连 = Connected→Disconnected→Connected，结束时状态又是 Connected，
    // 旧检查条件失效，延迟 Task 会错误地"撤回"一个已经确认下来的状态。
    private long _stateEventSeq;

    /// <summary>
    /// Generated setters call this only when the value actually changes, so re-sending the same
    /// state raises no StateChanged; NotifyCurrentState covers that case.
    /// </summary>
    partial void OnCurrentStateChanged(VpnState value)
    {
        StateText = value switch
        {
            VpnState.Idle => "未连接",
            VpnState.Connecting => "连接中...",
            VpnState.Connected => "已连接",
            VpnState.Reconnecting => "重连中...",
            VpnState.Disconnecting => "断开中...",
            VpnState.Disconnected => "已断开",
            VpnState.Error => ErrorMessage,
            _ => "未知"
        };
        // The two computed flags have no setter of their own, so their change notifications are
        // raised here.
        OnPropertyChanged(nameof(IsVpnActive));
        OnPropertyChanged(nameof(IsConnected));
        StateChanged?.Invoke(value);
    }

    /// <summary>A new error text while already in Error still reaches the status text.</summary>
    partial void OnErrorMessageChanged(string value)
    {
        if (CurrentState == VpnState.Error) StateText = value;
    }

    public void UpdateState(VpnState state, string? message = null)
    {
        // An Error report without text keeps the previous ErrorMessage, which then becomes the
        // status text.
        if (state == VpnState.Error && !string.IsNullOrEmpty(message))
        {
            ErrorMessage = message;
        }

        // 快速短路：已在 Connected 且传入仍是 Connected，不改变状态，但消耗一个序号，
        // 使待定的延迟检查不再重放此前被暂缓的断开。
        if (state == VpnState.Connected && CurrentState == VpnState.Connected)
        {
            lock (_stateLock) { ++_stateEventSeq; }
            return;
        }

        // 关键：先分配"这条事件自己的序号"，用局部副本保存并传给延迟 Task，
        // 它据此判断之后是否来过新事件。
        long evtSeq;
        DateTime transitionTime;
        lock (_stateLock)
        {
            evtSeq = ++_stateEventSeq;
        }
        transitionTime = DateTime.UtcNow;

        // 抖动检测：已连接时收到断开事件，且上一次转换发生在窗口期内 → 疑似非真实断连（如 ICS 启停导致的驱动重置）。
        // 守卫：只能对已经确认的 Connected 做延迟确认；绝不延迟累积 3 条以上抖动事件以保险自救。
        if ((state == VpnState.Disconnected || state == VpnState.Error)
            && CurrentState == VpnState.Connected
            && transitionTime - _lastTransitionTime < DebounceWindow
            && _rapidTransitionCount < MaxRapidTransitions)
        {
            _rapidTransitionCount++;
            _lastTransitionTime = transitionTime; // 窗口滑动：持续上述抖动不会被强制永不断开
            // Example: Connected applied at t=0, then Disconnected at t=300 ms gets sequence 5 and
            // is deferred. A Connected at t=600 takes the fast path and bumps the sequence to 6,
            // so the recheck at about t=1300 finds 6 ≠ 5 and drops the disconnect.
            ScheduleDebounceRecheck(state, evtSeq);
            return;
        }

        // Any applied transition restarts the window and clears the deferral count.
        _lastTransitionTime = transitionTime;
        _rapidTransitionCount = 0;

        // 通过 CurrentState 绑定属性更新（OnCurrentStateChanged 内会按需广播）
        CurrentState = state;
    }

    /// <summary>
    /// 单独发一次当前状态的广播，不改变 <see cref="CurrentState"/>。
    /// 用于 TUN 注入自检等后台异步判定晚于实际状态变化到达：复用同一状态值触发原地重绘，
    /// 避免为了让订阅者"知道去取新值"而伪造状态变化。
    /// </summary>
    public void NotifyCurrentState()
    {
        StateChanged?.Invoke(CurrentState);
    }

    /// <summary>开启一个延迟检查：在 DebounceRecheckDelay 后重新评估状态是否真的变了</summary>
    /// <param name="droppedState">被丢弃的那条事件；仅当它仍是最后一条抖动事件时才重放。</param>
    private void ScheduleDebounceRecheck(VpnState droppedState, long droppedSeq)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(DebounceRecheckDelay);
            lock (_stateLock)
            {
                // 判定依据是序号，而非状态：只要这段时间内来过任何其它事件（无论状态是什么），
                // 就不再"撤回重放"，把决定权留给那条更新的事件。
                if (CurrentState != VpnState.Connected || _stateEventSeq != droppedSeq)
                {
                    return;
                }
                _rapidTransitionCount = 0;
                _lastTransitionTime = DateTime.UtcNow;
                // Applied on a thread-pool thread while _stateLock is held, so StateChanged
                // subscribers run there and under that lock.
                CurrentState = droppedState;
            }
        });
    }

    public void UpdateTraffic(long upload, long download)
    {
        // Speed is the byte delta between two consecutive calls and is not divided by elapsed
        // time, so its unit depends on how often the caller samples.
        var (up, down) = CalculateSpeed(Traffic.UploadBytes, upload, Traffic.DownloadBytes, download);
        Traffic = new TrafficData
        {
            UploadBytes = upload,
            DownloadBytes = download,
            UploadSpeed = up,
            DownloadSpeed = down
        };
        // Raised on every call, even when both counters are unchanged.
        TrafficChanged?.Invoke(Traffic);
    }

    private static (long up, long down) CalculateSpeed(long prevUp, long curUp, long prevDown, long curDown)
    {
        var upDelta = curUp - prevUp;
        var downDelta = curDown - prevDown;
        // A counter that went backwards, for example previous 1500 and current 200, yields 0
        // instead of a negative speed.
        return (Math.Max(0, upDelta), Math.Max(0, downDelta));
    }
}
