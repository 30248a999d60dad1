/*
 * Starts the WPF application: it sets up logging and crash handlers, checks for the .NET 10
 * runtime, and then opens the encrypted catalog database while holding a per-session named mutex
 * so that only one RdpMAN instance initializes it at a time. If a known database failure occurs,
 * it shows a warning and shuts down. With `--init-db` it stops once the database exists. Otherwise
 * every store is built on the same `AppDatabase`, settings and theme are loaded, and the main
 * window is shown before the automatic update check runs. `OnExit` closes the logger after the
 * process has started to shut down.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using RdpMAN.Database;
using RdpMAN.Models;
using RdpMAN.Services;
using RdpMAN.ViewModels;
using RdpMAN.Views;

namespace RdpMAN;

public partial class App
{
    /// <summary>
    /// Version text kept as a compile-time constant, so every reference is fixed when that code is
    /// compiled.
    /// </summary>
    public const string VersionLabel = "Build 1.28";
    public const string BuildLabel = "Prod";
    /// <summary>
    /// A per-process tag used in the startup log line, so that log entries from concurrent
    /// instances can be told apart. `ToString("N")` yields 32 hex digits without dashes, and
    /// `[..12]` keeps the first 12 (for example "3f9a0c1d2e4b").
    /// </summary>
    public static string InstanceId { get; } =
        Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Raw string literal, so the quotes and line breaks inside need no escaping. It is plain
    /// display text, and nothing in this class parses it.
    /// </summary>
    public const string ReleaseNotes = """
Build 1.28
- Güncelleme: SshHost bileşeninde terminal boyutunu dinamik olarak ayarlamak için yeni bir yöntem eklendi.
- Ekran yenileme mantığı geliştirildi ve metin işleme için yeni işlevler tanımlandı.
- Ayrıca, yazma işlemleri için kilit mekanizması entegre edildi.
- Güncelleme: SshHost bileşeninde imleç yönetimi için yeni geri alma (save/restore) işlevselliği eklendi.
- Terminal renk desteği güncellendi ve 'xterm' yerine 'xterm-256color' kullanıldı.
- Ekran yenileme mantığı ve metin işleme iyileştirildi.
- Güncelleme: SshHost bileşeninde metin kutusu yerine ScrollViewer kullanıldı, ekran yenileme ve imleç yönetimi iyileştirildi.
- Kullanıcı arayüzü metinleri güncellendi ve VirusTotal raporu eklendi.
- HTML dosyasında VirusTotal bilgisi güncellendi.

Build 1.27
- Güncelleme: SshHost bileşeninde metin kutusunun sarma ayarı "NoWrap" olarak değiştirildi.
- Ekran yenileme mantığına gecikme eklenerek performans iyileştirildi ve maksimum satır sınırı 1000'e düşürüldü.
- İmleç yönetimi ve ekran kaydırma işlevselliği güncellendi.
- İyileştirme: SshHost'a geri alma (undo) işlevselliği kontrolü eklendi ve satırlar için karakter sınırı getirildi.
- Performansı artırmak ve taşmayı önlemek amacıyla metin işleme ve ekran yenileme mantığı iyileştirildi.
- İmleç yönetimi, maksimum satır karakter sınırını dikkate alacak şekilde güncellendi.
- Güncelleme: HTML dosyalarına Google Analytics 4 entegrasyonu eklendi.
- Kullanıcı onayı için yeni bir yapılandırma ve güncellemeler yapıldı.
- Kullanıcı arayüzü metinleri güncellendi ve veri izleme seçenekleri genişletildi.
- Güncelleme: Sürüm 1.26 için HTML dosyalarına Google Analytics 4 entegrasyonu eklendi.
- Kullanıcı arayüzü ve içerik güncellemeleri yapıldı, ayrıca VirusTotal raporu güncellendi.
- VirusTotal: 0 zararlı, 0 şüpheli, 62 temiz. https://www.virustotal.com/gui/file/1e11b112b7a43d8af9f8f88b1a690f20bfc87a0ffef192ecef56f8886cef821b

Build 1.26
- Update: Changed build label from "Beta" to "Prod" across multiple files to reflect the production status of version 1.25.
- Updated versioning information in project files and HTML content accordingly.
- MSI dosyası adı değiştirildi ve güncelleme adresi güncellendi.
- Kullanıcı arayüzü iyileştirmeleri yapıldı, hata yönetimi ve günlük kaydı geliştirildi.
- Yeni özellikler arasında sürüm grupları için sekme yapısı eklendi.
- VirusTotal: 0 zararlı, 0 şüpheli, 59 temiz. https://www.virustotal.com/gui/file/11e4622f1741de32486f30a97b232c057608ed7db6aec5fb619e7730295d42fb

Build 1.25
- Ana pencereye monitör izleme işlevi eklendi.
- İmlecin bulunduğu monitörü belirleme ve bir pencerenin çalışma alanını kaplayıp kaplamadığını kontrol etme yöntemleri eklendi.
- Yeniden boyutlandırma ve tam ekran yapma sırasında pencere durum değişikliklerinin işlenmesi iyileştirildi.
- Tam ekran pencerelerin çalışma alanına sığması için hizalama ayarlamaları getirildi.
- VirusTotal: 0 zararlı, 0 şüpheli, 57 temiz. https://www.virustotal.com/gui/file/010020ed08ecdc3a7ef6e54607cc47985859d1855b418cd987e56e08011b8151

Build 1.24
- Ana pencereye monitör izleme işlevi eklendi.
- İmlecin bulunduğu monitörü belirleme ve bir pencerenin çalışma alanını kaplayıp kaplamadığını kontrol etme yöntemleri eklendi.
- Yeniden boyutlandırma ve tam ekran yapma sırasında pencere durum değişikliklerinin işlenmesi iyileştirildi.
- Tam ekran pencerelerin çalışma alanına sığması için hizalama ayarlamaları getirildi.

Build 1.23
- MainWindow'a monitör izleme işlevselliği eklendi ve SshHost'taki tuş işleme mekanizması iyileştirildi.
- Insert, Home ve End gibi ek tuşlara verilen destek de dahil olmak üzere, gezinme ve kontrol komutlarına yönelik tuş atamaları geliştirildi.
- Backspace ve Delete işlemleri için karakter işleme mantığı güncellendi.

Build 1.22
- Uygulama açılışında yakalanmayan arayüz hataları için daha ayrıntılı hata kaydı eklendi.
- VncClient sınıfında bağlantı yönetimi iyileştirildi; gönderim işlemleri için yeni bir arka plan iş parçacığı başlatıldı ve hata yönetimi geliştirildi.
- MainWindow'da oturum kapatma işlemi için kullanıcı onayı ve hata geri bildirimi eklendi, ayrıca oturum kapatma işlemi için yeni bir yöntem tanımlandı.

Build 1.21
- Veritabanı bağlantısı açma işlemi iyileştirildi.
- Bağlantı havuzlama desteği eklendi ve PRAGMA foreign_keys ayarı uygulandı.
- Bağlantı açılışında performans izleme eklendi ve doğrulama mekanizması güncellendi.
- Uygulama açılışında ve kapanışında günlük kaydı iyileştirildi.
- Yeni bir InstanceId eklendi ve uygulama açılışında kimlik bilgileri kaydedildi.
- Kapatma işlemi sırasında da günlük kaydı yapılarak uygulama kapanışı daha iyi izlenebilir hale getirildi.
- Yeni "Yenile" butonu eklendi ve kullanıcı arayüzü güncellendi.
- Oturum sekmeleri için sağ tıklama menüsü eklendi, şifre isteme işlevselliği geliştirildi.
- VncHost ve SessionTabVM dosyalarında güncellemeler yapıldı.
- VncHost.xaml ve VncHost.xaml.cs dosyalarında güncellemeler yapıldı.
- Yeni butonlar eklendi: Ctrl+Alt+Del, Masaüstü ve Alt+F4.
- Kullanıcı arayüzü etkileşimleri iyileştirildi.
- Şifre kutusu ile kayıtlı şifreler arasında senkronizasyon sağlandı.
- Giriş işlemleri için hata yönetimi ve kullanıcı geri bildirimleri geliştirildi.
- Güncellemeler yapıldı: Uygulama genelinde Microsoft.Extensions.Logging entegrasyonu eklendi.
- Hata yönetimi ve günlük kaydı iyileştirildi, veritabanı açılışında ve anahtar kontrolünde daha fazla hata mesajı eklendi.
- Kullanıcıdan gelen hatalar için daha iyi geri bildirim sağlandı.
- Ayrıca, uygulama kapanışında günlük kaydı kapatıldı ve yeni log dosyası yolları tanımlandı.

Build 1.20
- Veritabanı erişim yönetimi geliştirildi.
- Mutex kullanılarak veritabanı kilidi kontrolü eklendi ve hata mesajları güncellendi.
- Ayrıca, SQLCipher dosyalarının dağıtımını sağlamak için yeni bir hedef eklendi.
- Kurulum sırasında veritabanı anahtarı eksikse kullanıcıya bilgilendirici bir hata mesajı gösterilecek şekilde iyileştirmeler yapıldı.

Build 1.19
- Kapat onayında uygulama anında sonlanır. Görev yöneticisinde askıda kalmaz.
- Güncellemeden önce kurulum klasöründe Backup altına tarihli istemci listesi .txt yazılır. Veritabanı sorununda içe aktarılabilir.
- Güncelleme penceresinde ilerleme çubuğunun altında o an yapılan işlem yazılır. Uzun adımlarda bekleyin uyarısı görünür.

Build 1.18
- İstemci menüsünde Farklı kullanıcı vardır. Kullanıcı adı ve parola yazılır. Alan\kullanıcı yazılabilir. Bu bilgi kataloğa kaydedilmez.
- Aynı sunucuya başka bir kullanıcıyla ikinci oturum açılır. Birinci oturum kapanmaz. İkinci sekmenin adına -1 eklenir. Aynı kullanıcı seçilirse açık sekmeye geçilir.
- Program kapanınca işlem görev yöneticisinde askıda kalmaz.
- Üzerine gelince aç seçiliyse dört kare düğmenin üstüne gelince açık oturumlar listelenir.
- İğneyle gizlenen üst çubuk, RdpMAN'in durduğu monitörün en üst kenarında açılır. Diğer monitörün üstü çubuğu açmaz.
- Üst çubuk kapalıyken sunucu adı kutusu sağa ve sola taşınır.
- Çok bağlanılan sunucu, sabitlenmemiş yerde üste çıkar. Sabitle sırayı kilitler. Klasör içinde sıra yukarı, aşağı ve sürükleyerek değişir.
- Koyu temada arama adları ve kaydırma okları okunur.

Build 1.17
- Açık oturum düğmesi sol menüde, aramanın hemen solundadır. Kompakt görünümde klasörlerin üstünde iki kare düğme olur. Logo ortaya alınır. Güncelleme simgesi menünün altına iner.
- Logo menüsünden sol menü sağa alınır. Varsayılan soldur. Seçim kaydedilir. Ayrık pencere seçilen kenara yaslanır; karşı kenara bırakınca o kenarda birleşir. Yer değişince uzak oturumun boyu değişmez.
- Sürüm notlarında kaydırma çubuğu temaya uyar. Kapat düğmesinin yanında Güncelle vardır.
- Üst çubuktaki iğne çubuğu gizler. Oturum boşalan alan kadar büyür. RDP, SSH ve VNC bir kez yeniden ölçeklenir. Fare üst kenara gelince çubuk yeniden açılır, boy bir daha değişmez. Çubuk açıkken boş alandan pencere taşınır. Çift tık tam ekran yapar.
- Çıkış yapılan veya kopan RDP, SSH ve VNC sekmesi başlıktan kendiliğinden kalkar. Henüz bağlanamamış oturum hata metniyle durur.
- Başlıkta ekranda açık ve bağlı olan oturum yeşil, bağlı olup ekranda olmayan veya henüz bağlanmamış olan mavi, kapalı olan gri görünür.
- Dört kare menüden ve başlık sekmelerinden oturum değiştirirken program kilitlenmez. Çıkış yapılmış oturuma tıklamak da kilitlemez.
- Arama kutusundan kayıtlı olmayan adres veya IP'ye RDP, SSH veya VNC ile doğrudan bağlanılır. Varsayılan RDP'dir. host:port yazılabilir. Bağlantı kataloğa kaydedilmez. Aynı adres açıksa o sekmeye geçilir.
- VNC'de monitörler yan yana veya üst üste olabilir. Girişte ikisi de ayırt edilir. Araç çubuğundaki kes düğmesi sekmeyi kapatır.
- Kök klasör Main'dir. Silinemez ve yeniden adlandırılamaz. Yeni klasörler ve sunucular onun altında durur.
- Main'in varsayılan kullanıcısı, kendi kullanıcısı olmayan altlara iner. Yenile bu kullanıcıyı alt klasörlere yazar. Sunucunun kendi kullanıcısı durur.
- Main'in varsayılan VNC parolası da aşağıya iner. Altta parola varsa o geçerlidir. Yenile VNC parolasını yazmaz.
- Veritabanı, anahtar ve katalog dosyaları kullanıcının Belgeler\rdpman klasöründedir. Güncellemede Program Files içindeki kopyalar, anahtarı açabilen kullanıcının Belgeler klasörüne taşınır ve kurulum dizininden silinir.
- Yönetici sunucuya bir kez kurar. Her Windows hesabı programı açar. Her hesabın veritabanı yalnız kendisinindir. Belgelerinde dosya yoksa ilk açılışta oluşur. Başka hesabın kataloğu açılmaz.
- Masaüstü ve başlat kısayolu ortak alana konur. Sonradan oturum açan hesaplar da simgeyi görür. Simge yoksa program o kullanıcının masaüstüne kısayol bırakır.
- Anahtar Windows DPAPI ile yalnızca oturum açan kullanıcıya kilitlenir. DLL içine gömülmez. Veritabanı tek başına başka bir RdpMAN kopyasında açılmaz.
- Açılışta SQLCipher 4 sabitlenir: uyumluluk 4, 256.000 tur, 4096 bayt sayfa, AES-256-CBC, HMAC-SHA512 ve PBKDF2-HMAC-SHA512. Eski bir şifreleme kitaplığı ile açılmaz.
- Anahtarın düz ve onaltılık hali hata penceresine ve bağlantı dizesine yazılmaz. Kayıtlı RDP, SSH ve VNC parolaları veritabanında ayrı bir anahtarla AES-256-GCM olarak durur.

Build 1.16
- İlk kurulumda sol menü birleşik açılır.
- Kullanıcı simgesinden kullanıcı ve VNC parolası eklenir. VNC parolası şifrelenir.
- VNC bağlantısına varsayılan parola verilir. Parola ekranında kayıtlı parolalardan biri seçilir.
- Güncelleme açık programı kapatıp kuruluma geçer.

Build 1.15
- SSH'de Backspace siler. Boşluk tuşu yazıya ve sayfa komutuna gider.
- Uzun çıktıda -- MORE -- satırı sonraki sayfayla değişir. Space sonraki sayfa, Enter sonraki satır, q çıkıştır.

Build 1.14
- Güncelleme kurulurken yüzde, geri sayım ve Tamam görünür. Logo ile hangi sürümden hangisine geçildiği yazılır.
- Shift ile seçilen istemciler Delete ile silinir. Onayda silinecek adlar listelenir.
- Güncelleme yok penceresi temaya uyar.

Build 1.13
- VNC'de birden fazla monitör varsa her biri ayrı bir kutu olur. Oturum birinci monitörde açılır.
- Sığdır görüntüyü pencereye yayar. %50 ile %150 ölçekler. Ctrl ve tekerlek aynı listeyi değiştirir.
- Fare ve klavye uzak ekrana gider. Metin panosu iki yöne çalışır. Dosya ve görüntü taşınmaz.

Build 1.12
- Bağlantı türüne VNC eklendi. Ekran :0 ile :9, 5900 ile 5909 arasında seçilir. Parola uzak ekranda sorulur.
- Menü açılıp kapanınca uzak masaüstü pencereye yeniden sığar.

Build 1.11
- Güncelleme pencere açmadan arkada kurulur. Bitince program yeniden açılır.

Build 1.10
- Uzak oturumdan çıkılınca RDP sekmesi kapanır.
- Açık bir uzak masaüstünün üzerinde Ctrl+K ve arama kutusu çalışır.
- Kompakt klasör düğmesinde klasör adının ilk iki harfi yazar.
- Klasör rengi sağ tık paletinden seçilir. Seçilmezse varsayılan renk durur.

Build 1.9
- Güncelleme kurulumu bitince program yeniden açılır.

Build 1.8
- Kurulum paketi RdpMAN’dir. .NET Desktop Runtime 10 veya .NET 10 SDK yeterlidir.

Build 1.7
- Kompakt görünümde her klasör kare düğmedir. Düğmeye basınca bağlantılar çekmece olarak yanına açılır.
- SSH sekmesindeki disk simgesi, oturumu seçilen metin dosyasına yazmaya devam eder.
- SSH oturumu kapanınca sekme de kapanır. Bilgi simgesinin yanından açık oturumlara geçilir.
- RDCMan .rdg dosyasından klasörler ve istemciler alınır. Parolalar alınmaz.
- Güncelleme updates.example adresinden bakılır.

Build 1.6
- Güncelleme updates.example adresinden bakılır.

Build 1.5
- Sol menü kapatılınca oturum alanı pencerenin tamamına yayılır. Bilgi simgesinin yanındaki logo menüyü geri açar.
- Açık bir istemciye çift tıklanınca yeniden bağlanmaz, var olan sekmeye geçer.

Build 1.4
- SSH ekranında seçili metin Ctrl+C ile kopyalanır, Ctrl+V kabuğa yapıştırılır.
- SSH ekranına sağ tıklayıp Kayıt et dendiğinde oturum metni kurulum klasörüne yazılır. Parola yıldız olarak durur.

Build 1.3
- mRemoteNG XML aktarımında sunucu adı, adres ve RDP veya SSH türü alınır. Parolalar alınmaz.
- Aktarılan istemciler listenin boş alanına düşer. Ctrl ile seçilip klasöre taşınır.

Build 1.2
- Beta sürümleri bundan sonra 1.x olarak ilerler. V0, Build 0 idi.
- Yeni kurulumda klasör ve sunucu listesi boş gelir.
- Güncelleme updates.example üzerinden bakılır.

v0.23
- Build 1. Kurulum x64 içindir ve .NET 10 SDK ister.
- Açılışta ve sol alttaki düğmeden güncelleme bakılır. Yeni sürüm dosyası varsa program dosyaları yenilenir.
- Güncelleme yalnızca eksik veritabanı kolonlarını ekler. Kayıtlar durur.
- Sağ üstten klasör ve istemciler metin olarak alınır veya verilir. Kayıtlı kullanıcılar bu dosyaya yazılmaz.
- Veritabanı bu kuruluma bağlı anahtarla açılır. Başka bir kurulumun dosyası açılmaz.

v0.22
- Ctrl+K ve büyüteç, sunucu aramasını açar.
- Klasör ve sunucu sağ tık menüsü temaya uyar.
- Sürüm notları salt okunur.
- Sunucu eklerken RDP veya SSH seçilir. Tür veritabanında tutulur.
- SSH bağlantısında sunucu sürümü kendiliğinden okunur. Sunucu SSH 2 sunuyorsa kabuk açılır.
- Veritabanı bu Windows kullanıcısına bağlı bir anahtarla kilitlenir. Anahtar sistemde saklanır.

v0.21
- Oturum açık değilken ekranda temaya göre logo görünür.
- Kapatırken onay sorulur.
- F11 pencereyi ekranı kaplar. Panel ve oturum görünür kalır.
- Klasöre varsayılan kullanıcı verilebilir.
""";

    /// <summary>
    /// Order matters throughout this method. Each failure path calls `Shutdown` and then returns,
    /// because `Shutdown` does not leave the method by itself.
    /// </summary>
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Explicit shutdown mode keeps the application alive, whatever windows open or close,
        // until `Shutdown` is called or the mode is switched after the main window appears.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

        // Logging is configured before anything else, so the handlers below and every later step
        // can write to the log.
        AppLog.Configure();
        var log = AppLog.For<App>();
        log.LogInformation("Uygulama acildi kimlik={Instance} pid={Pid}", InstanceId, Environment.ProcessId);

        // Every UI-thread exception is logged. Only `InvalidOperationException`, `Win32Exception`
        // and `COMException` are marked handled so the dispatcher keeps running. Any other type
        // stays unhandled and follows WPF's default path.
        DispatcherUnhandledException += (_, args) =>
        {
            log.LogError("Yakalanmayan arayuz hatasi {Type}: {Message}\n{Stack}",
                args.Exception.GetType().Name, args.Exception.Message, args.Exception.StackTrace);
            if (args.Exception is InvalidOperationException or System.ComponentModel.Win32Exception
                or System.Runtime.InteropServices.COMException) args.Handled = true;
        };
        // Logs exceptions from any thread. `ExceptionObject` is not guaranteed to be an
        // `Exception`, so the message falls back to "bilinmiyor" when the cast yields null.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            log.LogCritical("Yakalanmayan hata {Exception}", (args.ExceptionObject as Exception)?.Message ?? "bilinmiyor");

        // Matches the flag case-insensitively, so `--INIT-DB` also counts. Any position among the
        // arguments is accepted.
        var initDbOnly = e.Args.Any(arg =>
            string.Equals(arg, "--init-db", StringComparison.OrdinalIgnoreCase));
        // Set before `AppDatabase` is constructed and migrated below, so the flag is already in
        // place when the catalog is created.
        CatalogOptions.EmptyOnCreate = initDbOnly;

        // The runtime check runs before any database or mutex work, so a missing runtime never
        // touches the user's files.
        if (!SdkCheck.HasDotNet10Sdk())
        {
            log.LogError(".NET Desktop Runtime 10 bulunamadi");
            System.Windows.MessageBox.Show(
                "Bu sürüm .NET Desktop Runtime 10 ister. .NET 10 SDK yüklüyse ayrıca kurmaya gerek yoktur.",
                "RdpMAN", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        // Assigned only inside the try. Every catch path returns, so the compiler treats it as
        // definitely assigned after the block.
        AppDatabase database;
        try
        {
            // The name is in the `Local\` namespace, so it serializes instances only within one
            // logon session. `using` disposes the handle on every exit path, including the timeout
            // throw below.
            using var mutex = new Mutex(true, @"Local\RdpMAN.catalog", out var createdMutex);
            // An `AbandonedMutexException` means the previous owner exited without releasing, but
            // this thread now owns the mutex. It is swallowed so that startup continues normally.
            try
            {
                // Ownership is requested at creation, but that request takes effect only when
                // `createdMutex` is true. Otherwise this waits up to 30 seconds for the other
                // instance to release it, and then throws.
                if (!createdMutex && !mutex.WaitOne(TimeSpan.FromSeconds(30)))
                    throw new DatabaseOwnerException(
                        "Veritabanı başka bir RdpMAN tarafından açılıyor. Biraz sonra yeniden deneyin.");
            }
            catch (AbandonedMutexException) { }

            try
            {
                // Runs while the mutex is held. The order matters: `Migrate` needs the opened
                // database, and `InstallGuard.Ensure` checks the migrated one.
                DesktopShortcut.Ensure();
                database = new AppDatabase(AppPaths.Database);
                database.Migrate();
                InstallGuard.Ensure(database);
                log.LogInformation("Veritabani acildi yeni={CreatedNew}", database.CreatedNew);
            }
            finally
            {
                // Release is guarded because `ReleaseMutex` throws `ApplicationException` when
                // this thread does not own the mutex. This runs only after the wait succeeded or
                // the mutex was acquired as abandoned.
                try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
            }
        }
        catch (Exception ex) when (ex is InstallMismatchException or DatabaseOwnerException
            or RdpMAN.Database.CipherPolicyException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only the four filtered exception types reach here. Any other exception from database
            // setup propagates out of `OnStartup` unchanged.
            log.LogError("Veritabani acilamadi {Type}: {Message}", ex.GetType().Name, ex.Message);
            // The three application-defined exceptions carry text meant for the user and are shown
            // as-is. A `SqliteException` is replaced with a fixed message pointing the user to
            // importing the clients instead.
            var userMessage = ex is InstallMismatchException or DatabaseOwnerException
                or RdpMAN.Database.CipherPolicyException
                ? ex.Message
                : "Bu veritabanı başka bir kuruluma ait. İçindeki istemciler yalnızca içe aktarma ile alınır.";
            System.Windows.MessageBox.Show(userMessage, "RdpMAN",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        // `--init-db` mode stops here, after the database has been created and migrated, without
        // building stores or showing any window.
        if (initDbOnly)
        {
            Shutdown();
            return;
        }

        // All four stores share the single `AppDatabase` instance opened above.
        var connections = new ConnectionStore(database);
        var users = new UserStore(database);
        var vncPasswords = new VncPasswordStore(database);
        var settingsStore = new SettingsStore(database);
        // Settings are read once here. The same object goes to both the theme and the view model.
        var settings = settingsStore.Load();

        var theme = new ThemeService();
        // The theme is applied before `MainWindow` is constructed, so the window loads with the
        // stored theme.
        theme.Apply(settings.Theme);

        var vm = new MainViewModel(connections, users, vncPasswords, settingsStore, theme, settings);
        var window = new MainWindow(vm);
        // Assigning `Application.MainWindow` before switching the shutdown mode makes
        // `OnMainWindowClose` refer to this window.
        MainWindow = window;
        window.Show();
        // From this point, closing the main window ends the application.
        ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
        // The automatic update check (`manual: false`) runs only after the window is visible,
        // because it is a method on the window.
        window.CheckForUpdate(manual: false);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Logging is closed before `base.OnExit`, the last point at which startup and shutdown
        // messages can still be flushed.
        AppLog.Shutdown();
        base.OnExit(e);
    }
}
