/*
 * Produces lowercase hexadecimal digests: HMAC-SHA256 over UTF-8 text with a UTF-8 key, and plain
 * SHA-256 over bytes or text. The string overload of Sha256Hex encodes to UTF-8 and delegates to
 * the byte overload, so both give the same result for the same text.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElsaVo.Core.Crypto;

/// <summary>
/// HMAC-SHA256 签名工具，对齐 Kotlin HmacSigner.kt。
/// </summary>
public static class HmacSigner
{
    /// <summary>HMAC-SHA256 签名，返回十六进制小写字符串</summary>
    public static string Sign(string key, string data)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        var hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        // ToHexString returns uppercase, so lowering gives 64 lowercase hex characters for the
        // 32-byte digest.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>计算 SHA256 哈希的十六进制小写字符串</summary>
    public static string Sha256Hex(byte[] data)
    {
        var hash = SHA256.HashData(data);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>计算字符串的 SHA256 哈希的十六进制小写字符串</summary>
    public static string Sha256Hex(string input)
    {
        return Sha256Hex(Encoding.UTF8.GetBytes(input));
    }
}
