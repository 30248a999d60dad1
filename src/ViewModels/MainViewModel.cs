/*
 * Holds the main window's state: the connection tree, the open session tabs, the search palette
 * and the saved layout settings. Every catalog edit goes through Mutate. Mutate copies the
 * TreeNodeVM tree into ConnectionNode objects, applies the change to the copies, runs
 * CatalogRoot.Place, saves through ConnectionStore and rebuilds Roots while keeping the selection.
 * OpenSession reuses a tab for the same node and account, or adds a tab under a numbered alias.
 * Status changes on a tab come back through SessionChanged, which marks nodes live, counts uses
 * and closes dropped tabs. Filter text drives RebuildPalette, which fills PaletteHits and decides
 * whether to offer a quick connect to a typed address.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RdpMAN.Models;
using RdpMAN.Services;

namespace RdpMAN.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Catalog persistence. Mutate and NoteUse save the whole root list here after each change.
    /// </summary>
    private readonly ConnectionStore _connections;
    private readonly UserStore _users;
    private readonly VncPasswordStore _vncPasswords;
    private readonly SettingsStore _settingsStore;
    private readonly ThemeService _themes;
    /// <summary>
    /// Settings object passed in by the caller. CycleTheme changes its Theme and saves the whole
    /// object, while layout values go through the separate SettingsStore methods.
    /// </summary>
    private readonly AppSettings _settings;
    [ObservableProperty]
    private AppTheme theme;
    [ObservableProperty]
    private SessionTabVM? activeTab;
    /// <summary>
    /// These four are plain properties that raise no change notification. The constructor reads
    /// them from SettingsStore, and they change only through the matching Set, Save or Remember
    /// methods, which also persist them.
    /// </summary>
    public bool DrawerHover { get; private set; }
    public double TreeWidth { get; private set; }
    public bool LayoutJoined { get; private set; }
    public bool PaneOnRight { get; private set; }
    /// <summary>
    /// Notes returned by SettingsStore are used first. The built-in text below is used only when
    /// LoadReleaseNotes returns null, and it is trimmed so the literal's surrounding blank space
    /// does not show.
    /// </summary>
    public string ReleaseNotesText => _settingsStore.LoadReleaseNotes()
        ?? """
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
""".Trim();

    /// <summary>
    /// Notes are trimmed before storage, the same way as the built-in fallback.
    /// </summary>
    public void SaveReleaseNotes(string notes) => _settingsStore.SaveReleaseNotes(notes.Trim());

    /// <summary>
    /// Sets the flag and persists it in one step. It raises no PropertyChanged, so a binding to
    /// LayoutJoined does not pick up the new value by itself.
    /// </summary>
    public void RememberLayout(bool joined)
    {
        LayoutJoined = joined;
        _settingsStore.SaveLayoutJoined(joined);
    }

    /// <summary>
    /// Children are indented 10 units in the full tree and not at all in compact mode. Because this
    /// is computed, OnCompactTreeChanged raises its notification.
    /// </summary>
    public Thickness ChildIndent => CompactTree ? new Thickness(0) : new Thickness(10, 0, 0, 0);
    /// <summary>
    /// Any theme other than Light or System, Dark included, gets the dark label.
    /// </summary>
    public string ThemeLabel => Theme switch { AppTheme.Light => "Tema: Açık", AppTheme.System => "Tema: Sistem", _ => "Tema: Koyu" };

    /// <summary>
    /// Mutate clears and refills this collection, so its TreeNodeVM instances are replaced on every
    /// catalog edit and references held across such a call no longer sit in the tree.
    /// </summary>
    public ObservableCollection<TreeNodeVM> Roots { get; } = new();
    /// <summary>
    /// Tabs in display order. CloseTab uses a closed tab's index here to choose the next active
    /// tab.
    /// </summary>
    public ObservableCollection<SessionTabVM> Tabs { get; } = new();
    /// <summary>
    /// Servers that match FilterText. RebuildPalette refills this on every filter change and after
    /// every Mutate.
    /// </summary>
    public ObservableCollection<TreeNodeVM> PaletteHits { get; } = new();

    [ObservableProperty]
    private string filterText = "";

    [ObservableProperty]
    private string sessionCountText = "0 aktif oturum";

    [ObservableProperty]
    private string activeDetail = "";

    [ObservableProperty]
    private string ramText = "RAM 0 MB";

    /// <summary>
    /// OnCompactTreeChanged sets this to 1 in compact tree mode and 6 otherwise.
    /// </summary>
    [ObservableProperty]
    private int toolbarColumns = 6;

    /// <summary>
    /// SetDrawerRows keeps this within 1 to 60. The constructor overwrites the starting 15 with the
    /// stored value.
    /// </summary>
    public int DrawerRows { get; private set; } = 15;

    [ObservableProperty]
    private bool fullScreen;
    [ObservableProperty]
    private bool compactTree;
    [ObservableProperty]
    private bool footerClosed;
    [ObservableProperty]
    private bool paneCompact;
    [ObservableProperty]
    private bool hasOpenSession;
    public const double RailWidth = 48;

    [ObservableProperty]
    private bool showQuickConnect;
    /// <summary>
    /// Protocol used for quick connect. Changing it reruns the quick-connect checks in
    /// OnQuickProtocolChanged, because the button label and the default port follow it.
    /// </summary>
    [ObservableProperty]
    private string quickProtocol = ConnectionProtocol.Rdp;
    [ObservableProperty]
    private string quickConnectLabel = "";
    /// <summary>
    /// True when quick connect is offered and either the palette has no hits or the text contains a
    /// dot or colon.
    /// </summary>
    [ObservableProperty]
    private bool preferDirectConnect;

    /// <summary>
    /// The last node and connect generation counted by NoteUse. NoteUse compares this pair first,
    /// so repeated connected notifications for one attempt raise ConnectCount only once, while a
    /// new generation or another node counts again.
    /// </summary>
    private string? _countedNode;
    private int _countedGeneration = -1;
    /// <summary>
    /// Id of the node that Shift range picks start from. PickOnly and TogglePick set it. PickRange
    /// falls back to a single pick when it is null or no longer visible.
    /// </summary>
    private string? _pickAnchor;

    /// <summary>
    /// Reads every layout value from SettingsStore first, then loads the catalog and builds the
    /// tree view models from it.
    /// </summary>
    public MainViewModel(ConnectionStore store, UserStore users, VncPasswordStore vncPasswords, SettingsStore settingsStore, ThemeService themes, AppSettings settings)
    {
        _connections = store;
        _users = users;
        _vncPasswords = vncPasswords;
        _settingsStore = settingsStore;
        _themes = themes;
        _settings = settings;
        Theme = settings.Theme;
        TreeWidth = settingsStore.LoadTreeWidth();
        LayoutJoined = settingsStore.LoadLayoutJoined();
        FooterClosed = settingsStore.LoadFooterClosed();
        PaneCompact = settingsStore.LoadPaneCompact();
        PaneOnRight = settingsStore.LoadPaneRight();
        // The tree starts compact whenever the pane was saved compact. Later SetPaneCompact calls
        // do not change CompactTree.
        CompactTree = PaneCompact;
        DrawerRows = settingsStore.LoadDrawerRows();
        DrawerHover = settingsStore.LoadDrawerHover();
        var saved = store.Load().ToList();
        // Place reports whether it changed the loaded list, so the store is rewritten only in that
        // case.
        if (CatalogRoot.Place(saved)) store.Save(saved);
        foreach (var node in saved) Roots.Add(TreeNodeVM.From(node));
        // Fills PaletteHits before any filter text is typed. With an empty query every server is a
        // hit.
        RebuildPalette();

        // The timer is a local that runs on the dispatcher of the thread building this view model.
        // RefreshRam also runs once right away, so the readout is set before the first two-second
        // tick.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) => RefreshRam();
        RefreshRam();
        timer.Start();
    }

    public void SetPaneOnRight(bool right)
    {
        PaneOnRight = right;
        _settingsStore.SavePaneRight(right);
    }

    public void SetPaneCompact(bool compact)
    {
        PaneCompact = compact;
        _settingsStore.SavePaneCompact(compact);
    }

    /// <summary>
    /// Clamps before storing, so the saved value stays in range. For example, 0 becomes 1 and 100
    /// becomes 60.
    /// </summary>
    public void SetDrawerRows(int rows)
    {
        DrawerRows = Math.Clamp(rows, 1, 60);
        _settingsStore.SaveDrawerRows(DrawerRows);
    }

    public void SetDrawerHover(bool hover)
    {
        DrawerHover = hover;
        _settingsStore.SaveDrawerHover(hover);
    }

    public void SetFooterClosed(bool closed)
    {
        FooterClosed = closed;
        _settingsStore.SaveFooterClosed(closed);
    }

    public void SaveTreeWidth(double width)
    {
        TreeWidth = width;
        _settingsStore.SaveTreeWidth(width);
    }

    [RelayCommand]
    private void CycleTheme()
    {
        // Cycles Dark, then Light, then System, then back to Dark, and any other value goes to
        // Dark. The theme is applied first, then copied into the shared settings object, which is
        // then saved.
        Theme = Theme switch
        {
            AppTheme.Dark => AppTheme.Light,
            AppTheme.Light => AppTheme.System,
            _ => AppTheme.Dark
        };
        _themes.Apply(Theme);
        _settings.Theme = Theme;
        _settingsStore.Save(_settings);
    }

    /// <summary>
    /// ThemeLabel is computed from Theme, so it needs its own change notification.
    /// </summary>
    partial void OnThemeChanged(AppTheme value) => OnPropertyChanged(nameof(ThemeLabel));

    /// <summary>
    /// Only one tab has IsActive set at a time: the old tab is cleared before the new one is set.
    /// SelectTree then selects only the matching tree node and deselects every other node.
    /// </summary>
    partial void OnActiveTabChanged(SessionTabVM? oldValue, SessionTabVM? newValue)
    {
        if (oldValue is not null) oldValue.IsActive = false;
        if (newValue is not null)
        {
            newValue.IsActive = true;
            SelectTree(newValue.NodeId);
        }
        // This also runs when the new tab is null, so the status line then shows that no session
        // is open.
        UpdateStatus();
    }

    /// <summary>
    /// Each keystroke in the filter rebuilds the whole palette from the tree.
    /// </summary>
    partial void OnFilterTextChanged(string value) => RebuildPalette();

    partial void OnCompactTreeChanged(bool value)
    {
        ToolbarColumns = value ? 1 : 6;
        OnPropertyChanged(nameof(ChildIndent));
    }

    /// <summary>
    /// Repeats the quick-connect part of RebuildPalette for the new protocol without refilling
    /// PaletteHits. The two computations must stay in step.
    /// </summary>
    partial void OnQuickProtocolChanged(string value)
    {
        var text = FilterText.Trim();
        // Quick connect is offered only when the text is non-empty, names no catalog server by
        // name, host or host:port, and parses as an address.
        ShowQuickConnect = text.Length > 0
            && !Flatten(Roots).Any(node => !node.IsFolder && SameDevice(node, text))
            && TryReadAddress(text, value, out _, out _);
        PreferDirectConnect = ShowQuickConnect && (PaletteHits.Count == 0 || LooksLikeAddress(text));
        QuickConnectLabel = ShowQuickConnect ? $"{ConnectionProtocol.Label(value)} ile bağlan" : "";
    }

    public TreeNodeVM? FirstPaletteHit() => PaletteHits.FirstOrDefault();

    /// <summary>
    /// The protocol is normalized here so that TryOpenAddress compares tab protocols against a
    /// single form.
    /// </summary>
    public void ChooseQuickProtocol(string protocol) => QuickProtocol = ConnectionProtocol.Normalize(protocol);

    /// <summary>
    /// Returns the first server whose name, host or host:port equals the trimmed filter, ignoring
    /// case. Folders never match, and an empty filter gives null.
    /// </summary>
    public TreeNodeVM? ExactPaletteHit()
    {
        var query = FilterText.Trim();
        if (query.Length == 0) return null;
        return Flatten(Roots).FirstOrDefault(node => !node.IsFolder && SameDevice(node, query));
    }

    /// <summary>
    /// Opens a session to the typed address without adding it to the catalog. Returns false only
    /// when the text does not parse as an address.
    /// </summary>
    public bool TryOpenAddress()
    {
        if (!TryReadAddress(FilterText, QuickProtocol, out var host, out var port)) return false;
        var protocol = ConnectionProtocol.Normalize(QuickProtocol);
        // An open tab with the same host (case ignored), port and protocol is reused. For example,
        // typing srv:22 while an SSH tab to srv on port 22 is open just switches to that tab.
        var existing = Tabs.FirstOrDefault(tab =>
            string.Equals(tab.Host, host, StringComparison.OrdinalIgnoreCase)
            && tab.Port == port && tab.Protocol == protocol);
        if (existing is not null)
        {
            ActiveTab = existing;
            return true;
        }

        // The node is built outside Roots and is never passed to Mutate, so it is not saved.
        // OpenSession still treats it like any other node.
        var node = new ConnectionNode { Name = host, Host = host, Port = port, Protocol = protocol };
        OpenSession(TreeNodeVM.From(node), null);
        var tab = Tabs.FirstOrDefault(item => item.NodeId == node.Id);
        // OpenSession wires VersionSeen to RememberSshVersion. Clearing it here stops SSH version
        // reports from this uncataloged node from reaching the catalog.
        if (tab is not null) tab.VersionSeen = null;
        return true;
    }

    /// <summary>
    /// Switches to the first tab for the node, whatever account that tab uses. Returns false when
    /// no tab for the node is open.
    /// </summary>
    public bool FocusSession(string nodeId)
    {
        var tab = Tabs.FirstOrDefault(item => item.NodeId == nodeId);
        if (tab is null) return false;
        ActiveTab = tab;
        return true;
    }

    public void OpenWithUser(TreeNodeVM node, string? userId)
    {
        // A null or empty user id opens the session with no explicit credential.
        var credential = string.IsNullOrEmpty(userId) ? null : _users.OpenCredential(userId);
        OpenSession(node, credential);
    }

    public void OpenSession(TreeNodeVM node, SessionCredential? credential)
    {
        // A tab is reused only when both the node and the account match, per SameAccount. The same
        // node with a different account gets a second tab.
        var existing = Tabs.FirstOrDefault(tab => tab.NodeId == node.Id && SameAccount(tab, credential));
        if (existing is not null)
        {
            ActiveTab = existing;
            UpdateStatus();
            return;
        }
        // A second tab for a node gets a numbered alias. For example, with a tab for srv open, the
        // next becomes srv-1, and a third becomes srv-2.
        var alias = Tabs.Any(tab => tab.NodeId == node.Id) ? NextAlias(node.Name) : node.Name;
        var tab = SessionTabVM.From(node, CloseTab, credential, alias);
        // When the node has no VNC password of its own, the parent folders are searched upward for
        // one.
        tab.VncPasswordId = VncPasswordFor(node);
        // The callback captures the catalog node id, so SSH version reports are stored on that
        // node.
        tab.VersionSeen = version => RememberSshVersion(node.Id, version);
        // Status changes reach this view model through this subscription. It is how tabs become
        // live, get counted and are closed.
        tab.PropertyChanged += SessionChanged;
        Tabs.Add(tab);
        ActiveTab = tab;
        UpdateStatus();
    }

    /// <summary>
    /// Two null credentials match, and a null never matches a non-null credential. Otherwise the
    /// user name and the domain are each compared ignoring case, and passwords are not compared.
    /// </summary>
    private static bool SameAccount(SessionTabVM tab, SessionCredential? credential)
    {
        var current = tab.Credential;
        if (current is null || credential is null) return current is null && credential is null;
        return string.Equals(current.Username, credential.Username, StringComparison.OrdinalIgnoreCase)
            && string.Equals(current.Domain, credential.Domain, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds the lowest free suffix, starting at 1, among existing tab names, ignoring case. The
    /// plain name without a suffix is not checked, because OpenSession uses it for the first tab.
    /// </summary>
    private string NextAlias(string name)
    {
        var number = 1;
        while (Tabs.Any(tab => string.Equals(tab.Name, $"{name}-{number}", StringComparison.OrdinalIgnoreCase))) number++;
        return $"{name}-{number}";
    }

    /// <summary>
    /// Starts at the node and moves up the folder chain, returning the first non-empty
    /// VncPasswordId. Returns null when no node on the chain has one or an id is missing from the
    /// tree.
    /// </summary>
    private string? VncPasswordFor(TreeNodeVM node)
    {
        var id = node.Id;
        while (!string.IsNullOrEmpty(id))
        {
            var current = Flatten(Roots).FirstOrDefault(item => item.Id == id);
            if (current is null) return null;
            if (!string.IsNullOrEmpty(current.VncPasswordId)) return current.VncPasswordId;
            // FolderParentId returns null for a top-level node, which ends the loop.
            id = FolderParentId(Roots, id);
        }
        return null;
    }

    /// <summary>
    /// Depth-first search for the node whose direct children include id. A top-level id or an
    /// unknown id yields null.
    /// </summary>
    internal static string? FolderParentId(IEnumerable<TreeNodeVM> nodes, string id)
    {
        foreach (var node in nodes)
        {
            if (node.Children.Any(child => child.Id == id)) return node.Id;
            var found = FolderParentId(node.Children, id);
            if (found != null) return found;
        }
        return null;
    }

    private void SessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not SessionTabVM tab) return;
        if (e.PropertyName == nameof(SessionTabVM.Status))
        {
            // BeginInvoke runs NoteUse later on the application dispatcher, after this change
            // handler has returned.
            if (tab.Status == "Bağlandı")
                Application.Current.Dispatcher.BeginInvoke(() => NoteUse(tab));
            // These three statuses count as still alive. A tab that was Connected and moves to any
            // other status is closed.
            var connecting = tab.Status == "Bağlandı" || tab.Status == "Oturum açıldı" || tab.Status == "Bağlanıyor";
            // State is read before SetLive overwrites it, so this holds the tab's previous state.
            var wasConnected = tab.State == ConnectionState.Connected;
            // The node stays live while any of its tabs, under any account, is in one of the two
            // connected statuses.
            var connected = Tabs.Any(item => item.NodeId == tab.NodeId && (item.Status == "Bağlandı" || item.Status == "Oturum açıldı"));
            SetLive(tab.NodeId, connected);
            // The close is deferred, and the tab is checked to still be in Tabs at that time, so a
            // tab closed in the meantime is left alone.
            if (wasConnected && !connecting)
                Dispatcher.CurrentDispatcher.BeginInvoke(() => { if (Tabs.Contains(tab)) CloseTab(tab); });
        }
        // Status and account label feed ActiveDetail, so when either changes on the active tab the
        // status line is refreshed. Changes on other tabs are ignored here.
        if (ReferenceEquals(tab, ActiveTab) && e.PropertyName is nameof(SessionTabVM.Status) or nameof(SessionTabVM.AccountLabel))
            UpdateStatus();
    }

    /// <summary>
    /// Raises ConnectCount once per node and connect generation. It then reorders the node's
    /// unlocked siblings by count and saves the catalog.
    /// </summary>
    private void NoteUse(SessionTabVM tab)
    {
        if (_countedNode == tab.NodeId && _countedGeneration == tab.ConnectGeneration) return;
        var node = Flatten(Roots).FirstOrDefault(item => item.Id == tab.NodeId && !item.IsFolder);
        if (node is null) return;
        _countedNode = tab.NodeId;
        _countedGeneration = tab.ConnectGeneration;
        node.ConnectCount++;

        var siblings = Siblings(node);
        if (siblings is null) return;
        var current = siblings.ToList();
        // Only unlocked servers are sorted, most used first, with ties keeping their current
        // order. For example, counts A=2, B=5, C=2 become the order B, A, C.
        var open = current.Where(item => !item.IsFolder && !item.OrderLocked).OrderByDescending(item => item.ConnectCount).ThenBy(item => current.IndexOf(item)).ToList();
        var next = 0;
        // Folders and locked servers keep their slots, and each remaining slot is refilled from
        // the sorted list in order. For example, [F, A(1), L, B(3)] with L locked becomes [F, B,
        // L, A].
        var updated = current.Select(item => !item.IsFolder && !item.OrderLocked ? open[next++] : item).ToList();
        // The live collection is rewritten only when the order of ids actually changed.
        if (!updated.Select(item => item.Id).SequenceEqual(siblings.Select(item => item.Id)))
        {
            siblings.Clear();
            foreach (var item in updated) siblings.Add(item);
        }

        // NoteUse edits the view models directly instead of going through Mutate. The catalog is
        // therefore captured and saved here without rebuilding Roots.
        var roots = Roots.Select(Capture).ToList();
        CatalogRoot.Place(roots);
        _connections.Save(roots);
    }

    /// <summary>
    /// Returns the live collection that holds the node, either Roots or a folder's Children, or
    /// null when the node is not in the tree.
    /// </summary>
    private ObservableCollection<TreeNodeVM>? Siblings(TreeNodeVM node)
    {
        if (Roots.Contains(node)) return Roots;
        foreach (var folder in Flatten(Roots).Where(item => item.IsFolder))
        {
            if (folder.Children.Contains(node)) return folder.Children;
        }
        return null;
    }

    /// <summary>
    /// Applies one state to every tab of the node and to the tree node itself.
    /// </summary>
    private void SetLive(string nodeId, bool connected)
    {
        var state = connected ? ConnectionState.Connected : ConnectionState.Offline;
        foreach (var tab in Tabs.Where(item => item.NodeId == nodeId)) tab.State = state;
        var node = Flatten(Roots).FirstOrDefault(item => item.Id == nodeId);
        if (node is not null) node.State = state;
    }

    /// <summary>
    /// Returns at once if the tab is no longer in Tabs, so a repeated close does nothing.
    /// </summary>
    private void CloseTab(SessionTabVM tab)
    {
        var index = Tabs.IndexOf(tab);
        if (index < 0) return;
        var wasActive = ReferenceEquals(ActiveTab, tab);
        // Liveness is judged from the node's other tabs before this tab is removed.
        var connected = Tabs.Any(item => !ReferenceEquals(item, tab) && item.NodeId == tab.NodeId && (item.Status == "Bağlandı" || item.Status == "Oturum açıldı"));
        SetLive(tab.NodeId, connected);
        Tabs.Remove(tab);
        // Closing a tab that is not active leaves ActiveTab alone and only refreshes the counts.
        if (!wasActive)
        {
            UpdateStatus();
            return;
        }
        // The tab that slides into the closed slot becomes active, or the new last tab when the
        // closed one was last. For example, closing index 2 of 3 tabs picks index 1. Setting
        // ActiveTab runs OnActiveTabChanged, which calls UpdateStatus.
        ActiveTab = Tabs.Count == 0 ? null : Tabs[Math.Min(index, Tabs.Count - 1)];
    }

    private void SelectTree(string id) => SelectIds([id]);

    /// <summary>
    /// Sets IsSelected on every node, so nodes whose ids are not listed are deselected. Ids are
    /// compared ordinally.
    /// </summary>
    private void SelectIds(IReadOnlyList<string> ids)
    {
        var chosen = ids.ToHashSet(StringComparer.Ordinal);
        foreach (var node in Flatten(Roots)) node.IsSelected = chosen.Contains(node.Id);
    }

    /// <summary>
    /// Refreshes the tab count text and the active-session detail line.
    /// </summary>
    private void UpdateStatus()
    {
        HasOpenSession = Tabs.Count > 0;
        SessionCountText = $"{Tabs.Count} aktif oturum";
        if (ActiveTab is null)
        {
            ActiveDetail = "Oturum yok";
            return;
        }
        var account = string.IsNullOrEmpty(ActiveTab.AccountLabel) ? "" : $" · {ActiveTab.AccountLabel}";
        // Port 3389 shows as the bare host and any other port as host:port. For example, a tab to
        // srv on port 22 shows srv:22.
        var endpoint = ActiveTab.Port == 3389 ? ActiveTab.Host : $"{ActiveTab.Host}:{ActiveTab.Port}";
        ActiveDetail = $"{ActiveTab.Name} · {endpoint}{account} · {ActiveTab.Status}";
    }

    /// <summary>
    /// Reports the process working set in whole megabytes, truncated. For example, 157,286,400
    /// bytes divided by 1,048,576 gives 150. The Process object is disposed on each tick.
    /// </summary>
    private void RefreshRam()
    {
        using var process = Process.GetCurrentProcess();
        var mb = process.WorkingSet64 / (1024 * 1024);
        RamText = $"RAM {mb} MB";
    }

    /// <summary>
    /// A server is a hit when the trimmed query is empty, or when it appears, ignoring case, in the
    /// server's name, host or folder name. Folders are never hits.
    /// </summary>
    private void RebuildPalette()
    {
        var query = FilterText.Trim();
        PaletteHits.Clear();
        foreach (var node in Flatten(Roots))
        {
            if (node.IsFolder) continue;
            if (query.Length > 0
                && !node.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                && node.Host?.Contains(query, StringComparison.OrdinalIgnoreCase) != true
                && !node.FolderName.Contains(query, StringComparison.OrdinalIgnoreCase))
                continue;
            PaletteHits.Add(node);
        }
        // A query that exactly names a catalog server suppresses quick connect, so that name leads
        // to its catalog entry instead.
        var known = query.Length > 0 && Flatten(Roots).Any(node => !node.IsFolder && SameDevice(node, query));
        ShowQuickConnect = query.Length > 0 && !known && TryReadAddress(query, QuickProtocol, out _, out _);
        PreferDirectConnect = ShowQuickConnect && (PaletteHits.Count == 0 || LooksLikeAddress(query));
        QuickConnectLabel = ShowQuickConnect ? $"{ConnectionProtocol.Label(QuickProtocol)} ile bağlan" : "";
    }

    /// <summary>
    /// Exact, case-insensitive match on name, host or host:port. For example, the query srv:3389
    /// matches a node with host srv and port 3389.
    /// </summary>
    private static bool SameDevice(TreeNodeVM node, string query) =>
        string.Equals(node.Name, query, StringComparison.OrdinalIgnoreCase)
        || string.Equals(node.Host, query, StringComparison.OrdinalIgnoreCase)
        || string.Equals($"{node.Host}:{node.Port}", query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A rough test in which any dot or colon counts as an address. With palette hits, a plain name
    /// without either character does not prefer direct connect.
    /// </summary>
    private static bool LooksLikeAddress(string query) => query.Contains('.') || query.Contains(':');

    /// <summary>
    /// Starts from the trimmed text and the protocol's default port, and returns false for empty
    /// text.
    /// </summary>
    private static bool TryReadAddress(string raw, string protocol, out string host, out int port)
    {
        host = raw.Trim();
        port = ConnectionProtocol.DefaultPort(protocol);
        if (host.Length == 0) return false;

        var split = host.LastIndexOf(':');
        // A port is split off only when the text has exactly one colon, not at the start, followed
        // by a number from 1 to 65535. For example, srv:5901 gives host srv and port 5901, while
        // srv:0, srv:x or any text with two colons stays whole as the host with the default port.
        if (split > 0 && split == host.IndexOf(':') && int.TryParse(host[(split + 1)..], out var number) && number is > 0 and <= 65535)
        {
            host = host[..split];
            port = number;
        }
        // Fails on an empty host or on any whitespace, so my server is rejected.
        return host.Length > 0 && !host.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// Lazy pre-order walk over the view models, parents before children, including the contents of
    /// collapsed folders.
    /// </summary>
    internal static IEnumerable<TreeNodeVM> Flatten(IEnumerable<TreeNodeVM> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in Flatten(node.Children)) yield return child;
        }
    }

    /// <summary>
    /// User and VNC password calls pass straight through to their stores. Only RemoveUser also
    /// touches the catalog.
    /// </summary>
    public IReadOnlyList<UserAccount> Users() => _users.List();
    public IReadOnlyList<UserAccount> Users(string kind) => _users.List().Where(user => user.Kind == kind).ToList();
    public void AddUser(string username, string domain, string password, string kind = ConnectionProtocol.Rdp) => _users.Add(username, domain, password, kind);
    public IReadOnlyList<(string Id, string Name)> VncPasswords() => _vncPasswords.List();
    public void AddVncPassword(string name, string password) => _vncPasswords.Add(name, password);
    public string OpenVncPassword(string id) => _vncPasswords.Open(id);
    public void UpdateUser(string id, string username, string domain, string password, string kind = ConnectionProtocol.Rdp) => _users.Update(id, username, domain, password, kind);
    /// <summary>
    /// Clears the user as a default from every node, which saves the catalog, and then deletes the
    /// user from the store.
    /// </summary>
    public void RemoveUser(string id)
    {
        Mutate(roots => ClearDefaultUser(roots, id));
        _users.Delete(id);
    }

    public void AddFolder(string name, string? parentId)
    {
        // FolderIds.New is given the set of folder ids that already exist, built from the current
        // view models.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in Flatten(Roots))
            if (node.IsFolder) ids.Add(node.Id);
        var folder = new ConnectionNode { Id = FolderIds.New(ids), Name = name.Trim(), IsFolder = true, IsExpanded = true };
        Mutate(roots =>
        {
            // With no parent id the folder goes under Main. If the given parent, or Main, cannot
            // be found, the folder goes to the top level instead.
            var parent = string.IsNullOrEmpty(parentId) ? Find(roots, CatalogRoot.Id) : Find(roots, parentId);
            if (parent is null) roots.Add(folder);
            else parent.Children.Add(folder);
        });
    }

    /// <summary>
    /// Moves a top-level folder to targetIndex, clamped after the folder is removed. Unknown ids
    /// and top-level servers are ignored. For example, with 4 roots, moving index 0 to 9 places the
    /// folder last.
    /// </summary>
    public void ReorderRoot(string id, int targetIndex)
    {
        Mutate(roots =>
        {
            var from = roots.FindIndex(node => node.Id == id);
            if (from < 0 || !roots[from].IsFolder || from == targetIndex) return;
            var node = roots[from];
            roots.RemoveAt(from);
            roots.Insert(Math.Clamp(targetIndex, 0, roots.Count), node);
        });
    }

    public void SetFolderColor(string id, string? color)
    {
        // The colour is normalized once, outside the edit, and only folders take it.
        var stored = FolderColors.Normalize(color);
        Mutate(roots =>
        {
            var node = Find(roots, id);
            if (node is not null && node.IsFolder) node.FolderColor = stored;
        });
    }

    public void SetFolderUser(string id, string? userId)
    {
        Mutate(roots =>
        {
            var folder = Find(roots, id);
            if (folder is not null && folder.IsFolder)
                folder.DefaultUserId = string.IsNullOrEmpty(userId) ? null : userId;
        });
    }

    /// <summary>
    /// Copies Main's default user, or null, onto every folder below it at any depth, overwriting
    /// their own defaults. Servers keep their own DefaultUserId.
    /// </summary>
    public void RefreshMainDefaults()
    {
        Mutate(roots =>
        {
            var main = Find(roots, CatalogRoot.Id);
            if (main is null || !main.IsFolder) return;
            StampUser(main.Children, string.IsNullOrEmpty(main.DefaultUserId) ? null : main.DefaultUserId);
        });
    }

    /// <summary>
    /// Only folders are stamped, and recursion descends only through folders.
    /// </summary>
    private static void StampUser(IEnumerable<ConnectionNode> nodes, string? userId)
    {
        foreach (var node in nodes)
        {
            if (!node.IsFolder) continue;
            node.DefaultUserId = userId;
            StampUser(node.Children, userId);
        }
    }

    public void SetVncPassword(string id, string? passwordId)
    {
        Mutate(roots =>
        {
            var node = Find(roots, id);
            // Applies to folders and servers alike. An empty id is stored as null, so
            // VncPasswordFor then keeps looking further up.
            if (node is not null) node.VncPasswordId = string.IsNullOrEmpty(passwordId) ? null : passwordId;
        });
    }

    public void RenameFolder(string id, string name)
    {
        Mutate(roots =>
        {
            var folder = Find(roots, id);
            // The name is trimmed, and the node's kind is not checked.
            if (folder is not null) folder.Name = name.Trim();
        });
    }

    public void AddServer(string name, string host, int port, string? folderId, string? defaultUserId, string protocol)
    {
        // ConnectionAddress.Resolve yields the display label and the server address. An empty
        // server address returns before anything is saved.
        var (label, server) = ConnectionAddress.Resolve(name, host);
        if (server.Length == 0) return;
        // New servers get a fixed 1920x1080 size, 16-bit colour and the Offline state. AddChild
        // places them under the chosen folder, or under Main when none is given.
        Mutate(roots => AddChild(roots, folderId, new ConnectionNode
        {
            Name = label,
            Host = server,
            Port = port,
            Protocol = ConnectionProtocol.Normalize(protocol),
            DefaultUserId = defaultUserId,
            DesktopWidth = 1920, DesktopHeight = 1080, ColorDepth = 16, State = ConnectionState.Offline
        }));
    }

    public void RememberSshVersion(string id, int version)
    {
        // Checks the view models first, so an unknown node or an unchanged version skips the full
        // Mutate save and rebuild.
        var known = Flatten(Roots).FirstOrDefault(node => node.Id == id);
        if (known is null || known.SshVersion == version) return;
        Mutate(roots =>
        {
            var node = Find(roots, id);
            if (node is not null) node.SshVersion = version;
        });
    }

    public void UpdateServer(string id, string name, string host, int port, string? folderId, string? defaultUserId, string protocol)
    {
        var (label, server) = ConnectionAddress.Resolve(name, host);
        if (server.Length == 0) return;
        Mutate(roots =>
        {
            // was is the current parent id, and a top-level node gives null.
            if (!TryParent(roots, id, null, out var was)) return;
            // The server keeps its slot unless another folder is chosen; an empty id means Main.
            var moves = was != (string.IsNullOrEmpty(folderId) ? CatalogRoot.Id : folderId);
            var node = Find(roots, id);
            // Without a move, the node is edited in place and keeps its position. With a move, it
            // is detached first and then added at the end of the new folder.
            if (moves && !Detach(roots, id, out node) || node is null) return;
            node.Name = label;
            node.Host = server;
            node.Port = port;
            node.Protocol = ConnectionProtocol.Normalize(protocol);
            node.DefaultUserId = defaultUserId;
            if (moves) AddChild(roots, folderId, node);
        });
    }

    public void DeleteNode(string id)
    {
        // Main can never be deleted.
        if (id == CatalogRoot.Id) return;
        var removedIds = new List<string>();
        Mutate(roots =>
        {
            if (!Detach(roots, id, out var node) || node is null) return;
            // The removed node's own id and every descendant id are collected inside the edit, so
            // tabs for all of them can be closed after the save.
            CollectIds(node, removedIds);
        });
        // ToList copies the matching tabs first, because CloseTab removes them from Tabs.
        foreach (var tab in Tabs.Where(tab => removedIds.Contains(tab.NodeId)).ToList()) CloseTab(tab);
    }

    /// <summary>
    /// Returns false both for unknown ids and for unlocked nodes.
    /// </summary>
    public bool IsOrderLocked(string id) => Flatten(Roots).FirstOrDefault(item => item.Id == id)?.OrderLocked == true;

    public void SetOrderLocked(IReadOnlyList<string> ids, bool locked)
    {
        var chosen = ids.ToHashSet(StringComparer.Ordinal);
        Mutate(roots =>
        {
            foreach (var node in Walk(roots))
                if (!node.IsFolder && chosen.Contains(node.Id)) node.OrderLocked = locked;
        });
    }

    /// <summary>
    /// Moves the given servers to just before or just after targetId, inside the target's sibling
    /// list. Locked positions are recorded first and restored afterwards, so locked servers stay at
    /// their indices.
    /// </summary>
    public void PlaceServers(IReadOnlyList<string> ids, string targetId, bool before)
    {
        Mutate(roots =>
        {
            if (!TryParent(roots, targetId, null, out var parentId)) return;
            // A null parent means the target is at the top level, so the roots list itself is the
            // sibling list.
            var siblings = string.IsNullOrEmpty(parentId) ? roots : Find(roots, parentId)?.Children;
            if (siblings is null) return;
            var locked = LockedPlaces(siblings);
            var moving = new List<ConnectionNode>();
            foreach (var id in ids.Distinct(StringComparer.Ordinal))
            {
                var known = Find(roots, id);
                // Skips the target itself, unknown ids, folders and locked servers. Every other
                // server is detached from wherever it is, which may be another folder.
                if (id == targetId || known is null || known.IsFolder || known.OrderLocked || !Detach(roots, id, out var node) || node is null) continue;
                moving.Add(node);
            }
            if (moving.Count == 0) return;
            // The target index is looked up after detaching, because removals ahead of the target
            // shift it.
            var index = siblings.FindIndex(node => node.Id == targetId);
            if (index < 0) return;
            if (!before) index++;
            siblings.InsertRange(index, moving);
            RestoreLocked(siblings, locked);
        });
    }

    /// <summary>
    /// Moves a block of servers one step up or down past their neighbour. All of them must share
    /// one parent; otherwise nothing changes.
    /// </summary>
    public void NudgeServers(IReadOnlyList<string> ids, bool up)
    {
        Mutate(roots =>
        {
            var movingIds = ids.Distinct(StringComparer.Ordinal)
                .Where(id =>
                {
                    var node = Find(roots, id);
                    return node is not null && !node.IsFolder && !node.OrderLocked;
                })
                .ToList();
            if (movingIds.Count == 0 || !TryParent(roots, movingIds[0], null, out var parentId)) return;
            if (movingIds.Any(id => !TryParent(roots, id, null, out var found) || found != parentId)) return;
            var siblings = string.IsNullOrEmpty(parentId) ? roots : Find(roots, parentId)?.Children;
            if (siblings is null) return;
            var moving = siblings.Where(node => movingIds.Contains(node.Id)).ToList();
            if (moving.Count == 0) return;

            // first and last follow the sibling order, not the order of the ids. For example, with
            // siblings [A,B,C,D], moving B and C up passes neighbour A and gives [B,C,A,D], and
            // moving them down passes D and gives [A,D,B,C].
            var first = siblings.IndexOf(moving[0]);
            var last = siblings.IndexOf(moving[^1]);
            var next = up ? first - 1 : last + 1;
            // A block already at the top or bottom has no neighbour, so nothing moves.
            if (next < 0 || next >= siblings.Count) return;
            var neighbour = siblings[next];
            var locked = LockedPlaces(siblings);
            foreach (var node in moving) siblings.Remove(node);
            var target = siblings.IndexOf(neighbour);
            if (target < 0) return;
            if (!up) target++;
            siblings.InsertRange(target, moving);
            RestoreLocked(siblings, locked);
        });
    }

    /// <summary>
    /// Records each locked node with its index before a reorder.
    /// </summary>
    private static List<(ConnectionNode Node, int Index)> LockedPlaces(List<ConnectionNode> siblings) =>
        siblings.Select((node, index) => (node, index)).Where(item => item.node.OrderLocked).ToList();

    /// <summary>
    /// Removes the locked nodes from wherever they drifted, then reinserts them in ascending index
    /// order at their old indices, clamped to the end of the list. For example, L locked at index 1
    /// and a move giving [B, A, L]: removing L leaves [B, A], and reinserting at 1 gives [B, L, A].
    /// </summary>
    private static void RestoreLocked(List<ConnectionNode> siblings, List<(ConnectionNode Node, int Index)> locked)
    {
        foreach (var entry in locked.OrderByDescending(entry => entry.Index)) siblings.Remove(entry.Node);
        foreach (var entry in locked.OrderBy(entry => entry.Index)) siblings.Insert(Math.Min(entry.Index, siblings.Count), entry.Node);
    }

    /// <summary>
    /// The same pre-order walk as Flatten, over saved-model nodes.
    /// </summary>
    private static IEnumerable<ConnectionNode> Walk(IEnumerable<ConnectionNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in Walk(node.Children)) yield return child;
        }
    }

    /// <summary>
    /// Moves servers into a folder. When the folder or one of its ancestors has a default user,
    /// each moved server gets that user.
    /// </summary>
    public void DropServers(IReadOnlyList<string> ids, string folderId)
    {
        Mutate(roots =>
        {
            var target = Find(roots, folderId);
            if (target is null || !target.IsFolder) return;
            var user = FolderLoginUser(roots, target);
            foreach (var id in ids.Distinct(StringComparer.Ordinal))
            {
                var node = Find(roots, id);
                if (node is null || node.IsFolder) continue;
                // A server already in this folder is skipped unless it lacks the inherited user.
                // In that case it is detached and re-added at the end with the user set.
                if (TryParent(roots, id, null, out var was) && was == folderId
                    && (string.IsNullOrEmpty(user) || node.DefaultUserId == user)) continue;
                if (!Detach(roots, id, out node) || node is null) continue;
                if (!string.IsNullOrEmpty(user)) node.DefaultUserId = user;
                target.Children.Add(node);
            }
            // The target folder is expanded even when no server moved.
            target.IsExpanded = true;
        });
    }

    /// <summary>
    /// Selects only this node and makes it the range anchor.
    /// </summary>
    public void PickOnly(string id)
    {
        _pickAnchor = id;
        foreach (var node in Flatten(Roots)) node.IsSelected = node.Id == id;
    }

    /// <summary>
    /// Folders cannot be toggled. The toggled server becomes the anchor, whether it ends up
    /// selected or not.
    /// </summary>
    public void TogglePick(string id)
    {
        var node = Flatten(Roots).FirstOrDefault(item => item.Id == id);
        if (node is null || node.IsFolder) return;
        node.IsSelected = !node.IsSelected;
        _pickAnchor = id;
    }

    /// <summary>
    /// Selects the servers between the anchor and id in visible order. Folders inside the range are
    /// not selected.
    /// </summary>
    public void PickRange(string id)
    {
        var visible = new List<TreeNodeVM>();
        CollectVisible(Roots, visible);
        var to = visible.FindIndex(node => node.Id == id);
        if (to < 0) return;
        var from = string.IsNullOrEmpty(_pickAnchor) ? -1 : visible.FindIndex(node => node.Id == _pickAnchor);
        if (from < 0)
        {
            PickOnly(id);
            return;
        }
        if (from > to) (from, to) = (to, from);
        var chosen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = from; i <= to; i++)
            if (!visible[i].IsFolder) chosen.Add(visible[i].Id);
        // When the range holds only folders, only the clicked id is selected, even if it is a
        // folder.
        if (chosen.Count == 0) chosen.Add(id);
        foreach (var node in Flatten(Roots)) node.IsSelected = chosen.Contains(node.Id);
    }

    /// <summary>
    /// Builds the visible order. A folder's children are included only when the folder is expanded,
    /// so the contents of collapsed folders are never range-picked.
    /// </summary>
    private static void CollectVisible(IEnumerable<TreeNodeVM> nodes, List<TreeNodeVM> list)
    {
        foreach (var node in nodes)
        {
            list.Add(node);
            if (node.IsFolder && node.IsExpanded) CollectVisible(node.Children, list);
        }
    }

    public IReadOnlyList<(string Id, string Name)> PickedServerItems() => Flatten(Roots)
        .Where(node => !node.IsFolder && node.IsSelected)
        .Select(node => (node.Id, node.Name))
        .ToList();

    /// <summary>
    /// Dragging a selected server drags the whole selection, and dragging an unselected server
    /// drags only that server.
    /// </summary>
    public IReadOnlyList<string> PickedServers(string draggedId)
    {
        var chosen = Flatten(Roots).Where(node => !node.IsFolder && node.IsSelected).Select(node => node.Id).ToList();
        return chosen.Contains(draggedId) ? chosen : [draggedId];
    }

    /// <summary>
    /// Returns the count of top-level entries read, including entries skipped as duplicates or
    /// merged into existing folders.
    /// </summary>
    public int ImportRdcMan(string xml)
    {
        var incoming = RdcManImporter.Read(xml);
        // When nothing is read, nothing is saved or rebuilt.
        if (incoming.Count == 0) return 0;
        Mutate(roots =>
        {
            // CatalogRoot.Place puts imported groups and servers under Main, so they are merged there.
            var main = Find(roots, CatalogRoot.Id)?.Children ?? roots;
            // Folders merge by name, ignoring case. A server is added only when no server with the
            // same name, host and port exists under Main at any depth.
            foreach (var node in incoming)
                if (node.IsFolder) MergeFolder(main, node);
                else if (!ServerExists(main, node.Name, node.Host ?? "", node.Port)) main.Add(node);
        });
        return incoming.Count;
    }

    /// <summary>
    /// Duplicates are checked across the whole tree by name, host and port. New servers go into the
    /// top-level list before Mutate runs CatalogRoot.Place, and only those are counted.
    /// </summary>
    public int ImportMremote(string xml)
    {
        var incoming = MRemoteImporter.Read(xml);
        var added = 0;
        Mutate(roots =>
        {
            foreach (var node in incoming)
            {
                if (ServerExists(roots, node.Name, node.Host ?? "", node.Port)) continue;
                roots.Add(node);
                added++;
            }
        });
        return added;
    }

    /// <summary>
    /// Folders are skipped. A server whose current parent id equals folderId stays where it is. Any
    /// other server is detached and added under folderId, or under Main when folderId is empty.
    /// </summary>
    public void MoveNode(IReadOnlyList<string> ids, string? folderId)
    {
        Mutate(roots =>
        {
            foreach (var id in ids)
            {
                var node = Find(roots, id);
                if (node is null) continue;
                if (node.IsFolder) continue;
                var current = TryParent(roots, id, null, out var was) ? was : null;
                if (current == folderId) continue;
                if (!Detach(roots, id, out node) || node is null) continue;
                AddChild(roots, folderId, node);
            }
        });
    }

    /// <summary>
    /// Exports a snapshot of the current view models, not the saved file.
    /// </summary>
    public string ExportClients() => ClientCatalog.Export(Roots.Select(Capture));

    /// <summary>
    /// The result is the net growth in the number of servers, floored at 0. For example, an import
    /// that adds 3 servers and removes none returns 3.
    /// </summary>
    public int ImportClients(string content)
    {
        var before = Flatten(Roots).Count(node => !node.IsFolder);
        Mutate(roots => ClientCatalog.Import(content, roots));
        return Math.Max(0, Flatten(Roots).Count(node => !node.IsFolder) - before);
    }

    private void Mutate(Action<List<ConnectionNode>> change)
    {
        // The change works on detached copies, so live view models are never touched while the
        // edit is in progress.
        var roots = Roots.Select(Capture).ToList();
        // Selection lives on view models that are about to be thrown away, so it is captured by id
        // and reapplied after the rebuild.
        var picked = Flatten(Roots).Where(node => node.IsSelected).Select(node => node.Id).ToList();
        change(roots);
        // Place runs on the result of every edit before it is saved.
        CatalogRoot.Place(roots);
        _connections.Save(roots);
        // Roots is cleared and refilled rather than patched, so every tree node object is new
        // after an edit.
        Roots.Clear();
        foreach (var node in roots) Roots.Add(TreeNodeVM.From(node));
        SelectIds(picked);
        // The palette is rebuilt because its hits pointed at the discarded view models.
        RebuildPalette();
    }

    /// <summary>
    /// Makes a deep copy of a view-model subtree into saved-model nodes. Fields not listed here,
    /// such as IsSelected, are not carried into Mutate or saved.
    /// </summary>
    private static ConnectionNode Capture(TreeNodeVM node) => new()
    {
        Id = node.Id,
        Name = node.Name,
        IsFolder = node.IsFolder,
        IsExpanded = node.IsExpanded,
        Host = node.Host,
        Port = node.Port,
        Protocol = node.Protocol,
        SshVersion = node.SshVersion,
        DefaultUserId = node.DefaultUserId,
        VncPasswordId = node.VncPasswordId,
        FolderColor = node.FolderColor,
        DesktopWidth = node.DesktopWidth,
        DesktopHeight = node.DesktopHeight,
        ColorDepth = node.ColorDepth,
        State = node.State,
        ConnectCount = node.ConnectCount,
        OrderLocked = node.OrderLocked,
        Children = node.Children.Select(Capture).ToList()
    };

    /// <summary>
    /// Merges recursively by folder name, ignoring case. An incoming folder with no match is added
    /// whole, with all its children.
    /// </summary>
    private static void MergeFolder(List<ConnectionNode> siblings, ConnectionNode incoming)
    {
        var existing = siblings.FirstOrDefault(node => node.IsFolder && string.Equals(node.Name, incoming.Name, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            siblings.Add(incoming);
            return;
        }

        foreach (var child in incoming.Children)
        {
            if (child.IsFolder) MergeFolder(existing.Children, child);
            else if (!ServerExists(existing.Children, child.Name, child.Host ?? "", child.Port))
                existing.Children.Add(child);
        }
    }

    /// <summary>
    /// Deep search in which the name must match exactly, case included, the host matches ignoring
    /// case, and the port must be equal.
    /// </summary>
    private static bool ServerExists(IEnumerable<ConnectionNode> nodes, string name, string host, int port)
    {
        foreach (var node in nodes)
        {
            if (!node.IsFolder && node.Name == name
                && string.Equals(node.Host, host, StringComparison.OrdinalIgnoreCase)
                && node.Port == port)
                return true;
            if (ServerExists(node.Children, name, host, port)) return true;
        }
        return false;
    }

    /// <summary>
    /// A null or empty parent means the "000000" root. If the wanted parent is missing, the node is
    /// silently dropped, so a node that UpdateServer or MoveNode detaches to change its folder is
    /// lost from the snapshot that is saved.
    /// </summary>
    private static void AddChild(List<ConnectionNode> roots, string? parentId, ConnectionNode node)
    {
        if (string.IsNullOrEmpty(parentId) || parentId == CatalogRoot.Id)
            Find(roots, CatalogRoot.Id)?.Children.Add(node);
        else
            Find(roots, parentId)?.Children.Add(node);
    }

    /// <summary>
    /// Depth-first pre-order search that returns the first node with the id, or null.
    /// </summary>
    private static ConnectionNode? Find(IEnumerable<ConnectionNode> nodes, string id)
    {
        foreach (var node in nodes)
        {
            if (node.Id == id) return node;
            var found = Find(node.Children, id);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Removes the first node with the id, at any depth, from the list that owns it and returns it
    /// with its children still attached.
    /// </summary>
    private static bool Detach(List<ConnectionNode> nodes, string id, out ConnectionNode? node)
    {
        for (var i = 0; i < nodes.Count; i++)
        {
            if (nodes[i].Id == id)
            {
                node = nodes[i];
                nodes.RemoveAt(i);
                return true;
            }
            if (Detach(nodes[i].Children, id, out node)) return true;
        }
        node = null;
        return false;
    }

    /// <summary>
    /// current is the parent id of the list being searched, null at the top. A true result with a
    /// null parent means a top-level node, and false means the id was not found.
    /// </summary>
    private static bool TryParent(IReadOnlyList<ConnectionNode> nodes, string id, string? current, out string? parent)
    {
        foreach (var node in nodes)
        {
            if (node.Id == id) { parent = current; return true; }
            if (TryParent(node.Children, id, node.Id, out parent)) return true;
        }
        parent = null;
        return false;
    }

    /// <summary>
    /// Walks from the folder up to the top and returns the first non-empty DefaultUserId, or null
    /// when none is set. For example, a folder with no user, under Main whose user is u, returns u.
    /// </summary>
    private static string? FolderLoginUser(List<ConnectionNode> roots, ConnectionNode folder)
    {
        var id = folder.Id;
        while (!string.IsNullOrEmpty(id))
        {
            var node = Find(roots, id);
            if (node is null) return null;
            if (!string.IsNullOrEmpty(node.DefaultUserId)) return node.DefaultUserId;
            if (!TryParent(roots, id, null, out var parent)) return null;
            // parent is null at the top level, which ends the loop at the while check.
            id = parent!;
        }
        return null;
    }

    /// <summary>
    /// Clears the user from folders and servers alike, at any depth.
    /// </summary>
    private static void ClearDefaultUser(IEnumerable<ConnectionNode> nodes, string userId)
    {
        foreach (var node in nodes)
        {
            if (node.DefaultUserId == userId) node.DefaultUserId = null;
            ClearDefaultUser(node.Children, userId);
        }
    }

    /// <summary>
    /// Adds the node first, then its descendants in pre-order.
    /// </summary>
    private static void CollectIds(ConnectionNode node, List<string> ids)
    {
        ids.Add(node.Id);
        foreach (var child in node.Children) CollectIds(child, ids);
    }
}
