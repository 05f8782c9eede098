// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into Core only
// when not building on Windows. It seals for the current user with AES-256-GCM under a random key
// kept in a file that only this user can read; the entropy is bound in, and anything it did not
// seal, or sealed with other entropy, is refused with a CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static string KeyFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "lifeboat-dpapi.key");

    private static readonly object Gate = new();

    private static byte[] Key()
    {
        lock (Gate)
        {
            if (File.Exists(KeyFile)) return File.ReadAllBytes(KeyFile);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var f = new FileStream(KeyFile, new FileStreamOptions
                   { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                f.Write(key);
            return key;
        }
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var sealed_ = new byte[12 + userData.Length + 16];
        nonce.CopyTo(sealed_, 0);
        using var aes = new AesGcm(Key(), 16);
        aes.Encrypt(nonce, userData, sealed_.AsSpan(12, userData.Length), sealed_.AsSpan(12 + userData.Length), optionalEntropy);
        return sealed_;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data was not sealed here.");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(12, plain.Length), encryptedData.AsSpan(12 + plain.Length), plain, optionalEntropy);
        return plain;
    }
}
