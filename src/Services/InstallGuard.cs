using Microsoft.Extensions.Logging;
using RdpMAN.Database;

namespace RdpMAN.Services;

// Katalog ilk açılışta sahibi olan Windows hesabıyla işaretlenir; başka bir hesabın
// işareti taşıyan katalog açılmaz.
public static class InstallGuard
{
    private const string OwnerKey = "install_owner";
    private static readonly ILogger Log = AppLog.Named(nameof(InstallGuard));

    // Migrate sonrasında çağrılır; settings tablosu hazırdır.
    public static void Ensure(AppDatabase database)
    {
        var settings = new SettingsRepository(database);
        var account = Environment.UserDomainName + "\\" + Environment.UserName;
        var owner = settings.GetValue(OwnerKey);
        if (owner is null)
        {
            settings.SetValue(OwnerKey, account);
            Log.LogInformation("Katalog sahibi kaydedildi hesap={Account}", account);
            return;
        }
        // Windows account names ignore case.
        if (!string.Equals(owner, account, StringComparison.OrdinalIgnoreCase))
        {
            Log.LogError("Katalog baska bir hesaba ait sahip={Owner} hesap={Account}", owner, account);
            throw new InstallMismatchException(
                $"Bu veritabanı başka bir Windows hesabına ({owner}) ait. Her hesap kendi Belgeler\\rdpman klasöründeki kataloğu kullanır; istemcileri kurulum klasöründeki Backup altındaki .txt dosyasından içe aktarabilirsiniz.");
        }
    }
}
