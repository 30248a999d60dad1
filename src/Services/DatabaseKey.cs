/*
 * Returns the catalog key for the current Windows account and creates one on first use. It first
 * tries to bring in an existing catalog and key, generates a new key if none is present, and
 * otherwise unwraps the stored one. A DPAPI failure becomes a message meant for the user.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace RdpMAN.Services;

// Katalog anahtarı: 64 haneli onaltılık metin, DPAPI ile yalnız bu Windows hesabına kilitli
// olarak AppPaths.DatabaseKey dosyasında durur.
public static class DatabaseKey
{
    private static readonly ILogger Log = AppLog.Named(nameof(DatabaseKey));

    public static string Load()
    {
        // Anahtar yokken, boş katalog istenmediyse önce eski yerdeki, sonra kurulum
        // klasöründeki katalog ve anahtar alınır.
        if (!File.Exists(AppPaths.DatabaseKey) && !CatalogOptions.EmptyOnCreate)
        {
            AppPaths.AdoptLegacyCatalog();
            AppPaths.CopyIfMissing(AppPaths.InstallDatabase, AppPaths.Database);
            AppPaths.CopyIfMissing(AppPaths.InstallDatabaseKey, AppPaths.DatabaseKey);
        }
        // Also reached when the copies above found no installed key, or when an empty catalog was
        // requested.
        if (!File.Exists(AppPaths.DatabaseKey))
        {
            Directory.CreateDirectory(AppPaths.UserRoot);
            // 32 random bytes become 64 uppercase hex characters, and that text, not the raw
            // bytes, is what gets protected and returned.
            var fresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            File.WriteAllBytes(AppPaths.DatabaseKey,
                ProtectedData.Protect(Encoding.ASCII.GetBytes(fresh), null, DataProtectionScope.CurrentUser));
            Log.LogInformation("Yeni veritabani anahtari olusturuldu");
            return fresh;
        }
        try
        {
            // Unprotect throws CryptographicException when the file was protected under another
            // account, and the catch below turns that into DatabaseOwnerException.
            var key = ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.DatabaseKey), null, DataProtectionScope.CurrentUser);
            return Encoding.ASCII.GetString(key);
        }
        catch (CryptographicException ex)
        {
            Log.LogError("Veritabani anahtari bu hesapta acilamadi: {Message}", ex.Message);
            throw new DatabaseOwnerException(
                "Veritabanı anahtarı bu Windows hesabına ait değil. Kurulum klasöründeki Backup altındaki .txt dosyasından istemcileri içe aktarabilirsiniz.");
        }
    }
}
