namespace ElsaVo.Core.Auth;

/// <summary>
/// 桌面端 Google 登录失败的可区分类型，供上层分类提示。
/// Google 登录/绑定/解绑失败的分类，引用 RFC 8252 §7.3 的端口耗尽路径。
/// ViewModel / AccountPage 据此映射为带操作指引的 i18n 文案。
/// </summary>
public enum GoogleAuthFailureKind
{
    /// <summary>Config.GoogleAuth 为 null 或字段不完整。</summary>
    NotConfigured,

    /// <summary>所有候选端口都被占用。RFC 8252 §7.3。</summary>
    PortExhausted,

    /// <summary>LoginWaitSeconds 内未收到回调。</summary>
    Timeout,

    /// <summary>用户主动取消。</summary>
    UserCancelled,

    /// <summary>URL state 与客户端发出的不符。疑似 CSRF 或跨进程串扰。</summary>
    StateMismatch,

    /// <summary>授权码换 id_token 阶段失败。</summary>
    TokenExchangeFailed,

    /// <summary>UseSystemBrowser() 抛异常 — 浏览器不可用 / 权限被拒。</summary>
    BrowserLaunchFailed,
}
