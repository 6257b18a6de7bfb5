namespace ElsaVo.Core.Diagnostics;

/// <summary>
/// 客户端诊断上报的日志级别
/// </summary>
public enum ReportLevel
{
    /// <summary>详细调试信息</summary>
    Verbose,

    /// <summary>调试信息</summary>
    Debug,

    /// <summary>运行时信息</summary>
    Info,

    /// <summary>警告</summary>
    Warning,

    /// <summary>错误</summary>
    Error
}
