// Test-build stand-in for DPAPI (System.Security.Cryptography.ProtectedData), which only Windows
// has. It seals data with AES-GCM under a key derived from the current user's name,
// so data protected for one account does not open for another, and it refuses data it did not seal.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private static readonly byte[] Magic = "DPSTUB1"u8.ToArray();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[userData.Length];
        using (var aes = new AesGcm(Key(optionalEntropy, scope), tag.Length))
            aes.Encrypt(nonce, userData, cipher, tag);
        return [.. Magic, .. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var head = Magic.Length + 12 + 16;
        if (encryptedData.Length < head || !encryptedData.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - head];
        using var aes = new AesGcm(Key(optionalEntropy, scope), 16);
        aes.Decrypt(encryptedData.AsSpan(Magic.Length, 12), encryptedData.AsSpan(head),
            encryptedData.AsSpan(Magic.Length + 12, 16), plain);
        return plain;
    }

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope)
    {
        var owner = scope == DataProtectionScope.CurrentUser
            ? "user|" + Environment.UserName
            : "machine|" + Environment.MachineName;
        return SHA256.HashData([.. Encoding.UTF8.GetBytes(owner), .. entropy ?? []]);
    }
}
