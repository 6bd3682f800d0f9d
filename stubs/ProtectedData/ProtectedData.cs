// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), which throws off Windows.
// The bytes are encrypted with AES under a per-user key kept in the user's folder (~/.hud-dpapi.key).
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }

public static class ProtectedData
{
    static byte[] Schluessel()
    {
        var datei = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hud-dpapi.key");
        if (!File.Exists(datei)) File.WriteAllBytes(datei, RandomNumberGenerator.GetBytes(32));
        return File.ReadAllBytes(datei);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = Aes.Create();
        aes.Key = Schluessel();
        return [.. aes.IV, .. aes.EncryptCbc(userData, aes.IV)];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = Aes.Create();
        aes.Key = Schluessel();
        return aes.DecryptCbc(encryptedData.AsSpan(16), encryptedData.AsSpan(0, 16));
    }
}
