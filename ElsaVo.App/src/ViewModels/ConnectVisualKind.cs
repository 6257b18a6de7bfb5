namespace ElsaVo.App.ViewModels;

/// <summary>状态文字的色调（AppTheme.StatusHex 取色）。</summary>
public enum StatusTone
{
    /// <summary>
    /// Neutral is the default (zero) value of an unset StatusTone.
    /// </summary>
    Neutral,
    Primary,
    Success,
    Error,
}

/// <summary>连接按钮的视觉状态（AppTheme / ConnectButtonSkin 据此取色与选皮肤）。</summary>
public enum ConnectVisualKind
{
    /// <summary>
    /// Disconnected is the default (zero) value.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Reconnecting,
    Error,
    Switching,
    Testing,
    Primary,
}
