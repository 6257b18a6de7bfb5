namespace ElsaVo.Core.Diagnostics;

/// <summary>
/// 连接失败的结构化分类。<see cref="VpnManager.StartAsync"/> 在 emit
/// <see cref="Services.VpnOrchestrator.Event.Error"/> 前由
/// <see cref="ConnectionErrorClassifier.Classify"/> 派生它。
///
/// 新增分类必须改本枚举、
/// 写新的 <see cref="ConnectionErrorHint"/>、扩大
/// <see cref="ConnectionErrorClassifier"/> 的正则覆盖。
/// </summary>
public enum ConnectionErrorType
{
    /// <summary>配置解密失败、JSON 结构异常等。</summary>
    ConfigParseError,

    /// <summary>无法连接到互联网。</summary>
    NetworkUnreachable,

    /// <summary>节点超时或无响应。</summary>
    ServerUnresponsive,

    /// <summary>认证失败，需要重新登录或重新激活。</summary>
    AuthFailed,

    /// <summary>TLS/SSL 错误。</summary>
    TlsError,

    /// <summary>协议错误。</summary>
    ProtocolError,

    /// <summary>缺少 VPN 权限。</summary>
    VpnPermissionDenied,

    /// <summary>Service 启动失败。</summary>
    ServiceStartFailed,

    /// <summary>无法识别的底层报错原文。</summary>
    Unknown,
}
