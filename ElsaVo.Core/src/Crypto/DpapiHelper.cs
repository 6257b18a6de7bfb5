/*
 * Wraps Windows DPAPI under the current-user scope to turn strings into Base64 blobs and back, and
 * overwrites and then deletes files. Decrypt hands back any value that is not Base64 unchanged, so
 * both stored plain text and protected text can be read through the same call.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElsaVo.Core.Crypto;

/// <summary>
/// DPAPI 加密封装，对齐 Kotlin VpnApiClient.encryptPassword/decryptPassword。
/// 使用 Windows DPAPI（ProtectedData），仅当前用户可解密。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DpapiHelper
{
    /// <summary>DPAPI 加密明文，返回 Base64 编码的密文</summary>
    public static string Encrypt(string plainText)
    {
        // Null or empty input yields an empty string rather than a protected blob, and Decrypt
        // maps empty back to empty.
        if (string.IsNullOrEmpty(plainText)) return "";
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        var cipherBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipherBytes);
    }

    /// <summary>DPAPI 解密 Base64 密文，返回明文</summary>
    public static string Decrypt(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return "";
        try
        {
            var cipherBytes = Convert.FromBase64String(cipherText);
            // Only the Windows account that protected the bytes can unprotect them, and no extra
            // entropy is used, so null must stay on both sides.
            var plainBytes = ProtectedData.Unprotect(cipherBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (FormatException)
        {
            // Base64 解码失败，可能不是 Base64 格式（旧数据兼容）
            return cipherText;
        }
        catch (CryptographicException ex)
        {
            // Wrapping gives callers one exception type for corrupt or foreign data while keeping
            // the original as InnerException.
            throw new InvalidOperationException($"DPAPI 解密失败，数据可能已损坏或当前用户无权访问: {ex.Message}", ex);
        }
    }

    /// <summary>安全删除文件（覆盖写后删除，对齐 Kotlin SecureFileUtil.secureDelete）</summary>
    public static void SecureDelete(string filePath)
    {
        // Every error, from a missing path to a locked file, is swallowed, so the caller gets no
        // signal about whether the file was overwritten or removed.
        try
        {
            if (!File.Exists(filePath)) return;
            // The current length sets how many bytes each of the three passes writes, so the file
            // keeps its size during the overwrites.
            var length = new FileInfo(filePath).Length;
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Write))
            {
                // 3 次覆盖
                var randomBytes = new byte[length];
                Random.Shared.NextBytes(randomBytes);
                fs.Write(randomBytes, 0, randomBytes.Length);
                fs.Flush();
                // Rewinding before each pass makes it overwrite the same bytes instead of
                // appending after them.
                fs.Seek(0, SeekOrigin.Begin);
                var zeroBytes = new byte[length];
                fs.Write(zeroBytes, 0, zeroBytes.Length);
                fs.Flush();
                fs.Seek(0, SeekOrigin.Begin);
                var ffBytes = new byte[length];
                Array.Fill(ffBytes, (byte)0xFF);
                fs.Write(ffBytes, 0, ffBytes.Length);
                fs.Flush();
            }
            File.Delete(filePath);
        }
        catch { }
    }
}
