/*
 * Encrypts and decrypts UTF-8 text with AES-GCM, packing a random 12-byte nonce, the ciphertext
 * and a 16-byte tag into one Base64 string in that order. Encrypt produces the exact layout that
 * Decrypt slices apart, so both methods must keep the same lengths and order.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElsaVo.Core.Crypto;

/// <summary>
/// AES-256-GCM 解密工具，对齐 Kotlin AesGcmCrypto.kt / Android 版
/// AesCrypto.openGcmSeal。
/// </summary>
public static class AesGcmCrypto
{
    private const int GcmIvLength = 12;
    private const int GcmTagLength = 16;

    /// <summary>AES-256-GCM 解密</summary>
    /// <param name="ciphertext">Base64 编码的密文，格式: base64(iv(12B) + ciphertext + tag(16B))</param>
    /// <param name="base64Key">Base64 编码的 AES 密钥 (16/24/32 字节)</param>
    /// <returns>解密后的 UTF-8 字符串</returns>
    public static string Decrypt(string ciphertext, string base64Key)
    {
        var key = Convert.FromBase64String(base64Key);
        if (key.Length != 16 && key.Length != 24 && key.Length != 32)
            throw new ArgumentException($"AES 密钥长度无效: {key.Length} 字节，需要 16/24/32 字节");

        var combined = Convert.FromBase64String(ciphertext);
        // Anything shorter than nonce plus tag (28 bytes) cannot hold a message; exactly 28 bytes
        // decodes to an empty string.
        if (combined.Length < GcmIvLength + GcmTagLength)
            throw new ArgumentException($"密文太短: {combined.Length} 字节，至少需要 {GcmIvLength + GcmTagLength} 字节");

        // Example: 40 decoded bytes split into bytes 0–11 as nonce, 12–23 as ciphertext and 24–39
        // as tag.
        var iv = combined[..GcmIvLength];
        var ct = combined[GcmIvLength..^GcmTagLength];
        var tag = combined[^GcmTagLength..];

        var plaintext = new byte[ct.Length];
        using var aesGcm = new AesGcm(key, GcmTagLength);
        // A wrong key or any altered byte fails tag verification, and AesGcm throws a
        // CryptographicException instead of returning text.
        aesGcm.Decrypt(iv, ct, tag, plaintext);
        return Encoding.UTF8.GetString(plaintext);
    }

    /// <summary>AES-256-GCM 加密（返回 Base64(iv+ciphertext+tag)）。</summary>
    public static string Encrypt(string plaintext, string base64Key)
    {
        // The key length is not checked here; the AesGcm constructor rejects keys other than 16,
        // 24 or 32 bytes.
        var key = Convert.FromBase64String(base64Key);
        // A fresh random nonce per call makes repeated encryptions of the same text under the same
        // key give different outputs.
        var iv = RandomNumberGenerator.GetBytes(GcmIvLength);
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        var ct = new byte[plainBytes.Length];
        var tag = new byte[GcmTagLength];
        using var aesGcm = new AesGcm(key, GcmTagLength);
        aesGcm.Encrypt(iv, plainBytes, ct, tag);
        var combined = new byte[iv.Length + ct.Length + tag.Length];
        Buffer.BlockCopy(iv, 0, combined, 0, iv.Length);
        Buffer.BlockCopy(ct, 0, combined, iv.Length, ct.Length);
        Buffer.BlockCopy(tag, 0, combined, iv.Length + ct.Length, tag.Length);
        return Convert.ToBase64String(combined);
    }
}
