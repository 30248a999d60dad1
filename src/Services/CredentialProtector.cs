/*
 * Encrypts stored secrets with AES-GCM under a caller-supplied key and wraps that key itself with
 * Windows DPAPI. Seal and Open are inverses over one base64 layout, and ProtectKey and
 * UnprotectKey are inverses for the key.
 */
using System.Security.Cryptography;
using System.Text;

namespace RdpMAN.Services;

// Kayıtlı parolalar credential_key altında AES-256-GCM ile mühürlenir; anahtarın kendisi
// DPAPI ile bu Windows hesabına kilitli metin olarak durur.
public static class CredentialProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    // Çıktı: base64(nonce | etiket | şifreli metin).
    public static string Seal(byte[] key, string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        // A fresh random 12-byte nonce on every call means sealing the same text twice gives
        // different output.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[data.Length];
        using (var aes = new AesGcm(key, TagSize))
        {
            aes.Encrypt(nonce, data, cipher, tag);
        }
        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    public static string Open(byte[] key, string sealedValue)
    {
        var data = Convert.FromBase64String(sealedValue);
        // The plaintext length is the total minus the 28 bytes of nonce and tag. Decrypt throws
        // when the tag does not match the key and data, so no text is returned in that case.
        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Protection is bound to the current user, so only the same account can unwrap the key.
    /// </summary>
    public static string ProtectKey(byte[] key) =>
        Convert.ToBase64String(ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));

    public static byte[] UnprotectKey(string wrapped) =>
        ProtectedData.Unprotect(Convert.FromBase64String(wrapped), null, DataProtectionScope.CurrentUser);
}
