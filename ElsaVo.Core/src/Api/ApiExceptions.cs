/*
 * Defines exception types for API failures: an authentication failure, a ban with an expiry value
 * and a reason, a blocked network, and a business failure that carries the HTTP status and an
 * optional business code.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElsaVo.Core.Api;

public class AuthException : Exception
{
    public AuthException(string message) : base(message) { }
}

public class BanException : Exception
{
    /// <summary>
    /// Stored exactly as passed in; this class applies no unit or range to the value.
    /// </summary>
    public long BannedUntil { get; }
    public string BanReason { get; }

    public BanException(string message, long bannedUntil, string banReason) : base(message)
    {
        BannedUntil = bannedUntil;
        BanReason = banReason;
    }
}

public class NetworkBlockedException : Exception
{
    public NetworkBlockedException(string message) : base(message) { }
}

/// <summary>
/// 业务接口返回明确失败时的异常，携带 HTTP 状态码与业务码。
/// </summary>
public class ApiBusinessException : Exception
{
    public int StatusCode { get; }
    public string? Code { get; }

    /// <summary>
    /// The business code defaults to null when the failure has none.
    /// </summary>
    public ApiBusinessException(int statusCode, string message, string? code = null) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }
}
