// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) on systems other than
// Windows, where the real package throws PlatformNotSupportedException. Data is sealed with
// AES-GCM under a random 256-bit key that is created on first use in a file only the current user
// may read, so what one user protects round-trips for that user, and tampered data or data sealed
// under another user's key fails with CryptographicException. The optional entropy is bound in as
// associated data, as DPAPI requires the same entropy to unprotect. Both scopes use the user's key.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private static readonly byte[] Magic = "DPS1"u8.ToArray();
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var sealedData = new byte[Magic.Length + NonceLength + userData.Length + TagLength];
        Magic.CopyTo(sealedData, 0);
        nonce.CopyTo(sealedData, Magic.Length);
        using var aes = new AesGcm(UserKey(), TagLength);
        aes.Encrypt(nonce, userData,
            sealedData.AsSpan(Magic.Length + NonceLength, userData.Length),
            sealedData.AsSpan(sealedData.Length - TagLength), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < Magic.Length + NonceLength + TagLength
            || !encryptedData.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("The data is not protected data of this user.");
        var body = encryptedData.AsSpan(Magic.Length + NonceLength, encryptedData.Length - Magic.Length - NonceLength - TagLength);
        var plain = new byte[body.Length];
        using var aes = new AesGcm(UserKey(), TagLength);
        // A wrong key, entropy or any changed byte throws AuthenticationTagMismatchException, a
        // CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(Magic.Length, NonceLength), body,
            encryptedData.AsSpan(encryptedData.Length - TagLength), plain, optionalEntropy);
        return plain;
    }

    private static byte[] UserKey()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dpapi-standin");
        var path = Path.Combine(dir, "user.key");
        lock (KeyLock)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            Directory.CreateDirectory(dir);
            var key = RandomNumberGenerator.GetBytes(32);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }
            using (var stream = new FileStream(path, options))
                stream.Write(key);
            return key;
        }
    }
}
