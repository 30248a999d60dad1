using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using MSTSCLib;
using RdpMAN.Services;
using RdpMAN.ViewModels;
using WinForms = System.Windows.Forms;

namespace RdpMAN.Views;

// Bir RDP sekmesi: Uzak Masaüstü ActiveX denetimi; durum yalnızca tab.Status ile bildirilir.
public sealed class RdpHost : UserControl, IDisposable
{
    /// <summary>
    /// MsRdpClient9NotSafeForScripting. Its AdvancedSettings8 is IMsRdpClientAdvancedSettings7.
    /// </summary>
    private const string ClassId = "8B918B82-7985-4C24-89DF-C33AD2BBFBCD";

    /// <summary>
    /// Wallpaper, full-window drag and menu animations off, font smoothing on.
    /// </summary>
    private const int PerformanceFlags = 0x01 | 0x02 | 0x04 | 0x80;

    private static readonly ILogger Log = AppLog.For<RdpHost>();

    private readonly SessionTabVM _tab;
    private readonly WindowsFormsHost _host = new();
    private RdpControl? _control;
    private bool _disposed;

    public RdpHost(SessionTabVM tab)
    {
        _tab = tab;
        Content = _host;
        tab.PropertyChanged += TabChanged;
        Open();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _tab.PropertyChanged -= TabChanged;
        Release();
        _host.Dispose();
    }

    private void TabChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SessionTabVM.ConnectGeneration) && !_disposed) Open();
    }

    /// <summary>
    /// Every attempt gets a fresh control, so no user or password of the previous one carries
    /// over. It connects once its window exists, after layout (Loaded priority) so an unsized tab
    /// can take the control's size; a later HandleCreated of the same control is ignored.
    /// </summary>
    private void Open()
    {
        Release();
        var control = new RdpControl { Dock = WinForms.DockStyle.Fill };
        _control = control;
        control.HandleCreated += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Connect(control));
        _host.Child = control;
    }

    private void Release()
    {
        var control = _control;
        if (control is null) return;
        _control = null;
        // The handlers go before Disconnect, so a replaced or closed control reports nothing.
        if (control.Client is { } client)
        {
            try
            {
                foreach (var (name, handler) in control.Handlers)
                    new ComAwareEventInfo(typeof(IMsTscAxEvents_Event), name).RemoveEventHandler(client, handler);
                dynamic rdp = client;
                if (rdp.Connected != 0) rdp.Disconnect();
            }
            catch (COMException ex)
            {
                Log.LogWarning("RDP kapatilirken hata sunucu={Host}: {Message}", _tab.Host, ex.Message);
            }
        }
        _host.Child = null;
        control.Dispose();
    }

    private void Connect(RdpControl control)
    {
        if (!ReferenceEquals(control, _control) || control.Started) return;
        control.Started = true;
        try
        {
            var client = control.GetOcx()!;
            Hook(control, client);
            dynamic rdp = client;
            var credential = _tab.Credential;
            rdp.Server = _tab.Host;
            rdp.UserName = credential?.Username ?? "";
            rdp.Domain = credential?.Domain ?? "";
            rdp.DesktopWidth = Fit(_tab.DesktopWidth, control.Width);
            rdp.DesktopHeight = Fit(_tab.DesktopHeight, control.Height);
            if (_tab.ColorDepth > 0) rdp.ColorDepth = _tab.ColorDepth;

            object advanced = rdp.AdvancedSettings8;
            var settings = (IMsRdpClientAdvancedSettings7)advanced;
            settings.RDPPort = _tab.Port;
            settings.SmartSizing = true;
            settings.EnableCredSspSupport = true;
            // 2: warn when the server cannot be authenticated, and let the user decide.
            settings.AuthenticationLevel = 2;
            settings.GrabFocusOnConnect = true;
            // Full screen belongs to the window (F11), not to the control.
            settings.ContainerHandledFullScreen = 1;
            settings.singleConnectionTimeout = 20;
            settings.PerformanceFlags = PerformanceFlags;
            // With PromptPassword, or no saved password, the control asks for it itself.
            if (!_tab.PromptPassword && !string.IsNullOrEmpty(credential?.Password)) settings.ClearTextPassword = credential.Password;

            _tab.Status = "Bağlanıyor";
            Log.LogInformation("RDP baglaniyor sunucu={Host} port={Port} kullanici={HasUser} parolaSor={Prompt}",
                _tab.Host, _tab.Port, credential is not null, _tab.PromptPassword);
            rdp.Connect();
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidCastException)
        {
            Log.LogError("RDP baglantisi baslatilamadi sunucu={Host}: {Message}", _tab.Host, ex.Message);
            _tab.Status = $"Bağlantı başlatılamadı: {ex.Message}";
        }
    }

    /// <summary>
    /// The events are declared in source, so they are joined through ComAwareEventInfo (which
    /// reads ComEventInterface and the DispIds); a plain += on a cast would fail at run time.
    /// </summary>
    private void Hook(RdpControl control, object client)
    {
        control.Client = client;
        control.Handlers =
        [
            (nameof(IMsTscAxEvents_Event.OnConnected), new IMsTscAxEvents_OnConnectedEventHandler(() =>
            {
                Log.LogInformation("RDP baglandi sunucu={Host}", _tab.Host);
                Report(control, "Bağlandı");
            })),
            (nameof(IMsTscAxEvents_Event.OnLoginComplete), new IMsTscAxEvents_OnLoginCompleteEventHandler(() =>
            {
                Log.LogInformation("RDP oturum acildi sunucu={Host}", _tab.Host);
                Report(control, "Oturum açıldı");
            })),
            (nameof(IMsTscAxEvents_Event.OnDisconnected), new IMsTscAxEvents_OnDisconnectedEventHandler(reason =>
            {
                var extended = (ExtendedDisconnectReasonCode)(int)((dynamic)client).ExtendedDisconnectReason;
                Log.LogInformation("RDP baglanti bitti sunucu={Host} neden={Reason} ek={Extended}", _tab.Host, reason, extended);
                Report(control, DisconnectText(reason, extended));
            })),
            (nameof(IMsTscAxEvents_Event.OnFatalError), new IMsTscAxEvents_OnFatalErrorEventHandler(code =>
            {
                Log.LogError("RDP olumcul hata sunucu={Host} kod={Code}", _tab.Host, code);
                Report(control, $"RDP denetiminde onarılamayan hata (kod {code})");
            })),
            (nameof(IMsTscAxEvents_Event.OnLogonError), new IMsTscAxEvents_OnLogonErrorEventHandler(code =>
            {
                Log.LogWarning("RDP oturum acma hatasi sunucu={Host} kod={Code}", _tab.Host, code);
                if (LogonErrorText(code) is { } text) Report(control, text);
            })),
        ];
        foreach (var (name, handler) in control.Handlers)
            new ComAwareEventInfo(typeof(IMsTscAxEvents_Event), name).AddEventHandler(client, handler);
    }

    /// <summary>
    /// Queued on the UI thread; a control that was replaced or closed meanwhile no longer speaks
    /// for the tab.
    /// </summary>
    private void Report(RdpControl control, string status) =>
        Dispatcher.BeginInvoke(() => { if (ReferenceEquals(control, _control)) _tab.Status = status; });

    /// <summary>
    /// The extended reason names the cause where the server gave one; otherwise discReason does.
    /// </summary>
    private static string DisconnectText(int reason, ExtendedDisconnectReasonCode extended) => extended switch
    {
        ExtendedDisconnectReasonCode.exDiscReasonAPIInitiatedLogoff or ExtendedDisconnectReasonCode.exDiscReasonLogoffByUser => "Oturum kapatıldı",
        ExtendedDisconnectReasonCode.exDiscReasonAPIInitiatedDisconnect or ExtendedDisconnectReasonCode.exDiscReasonRpcInitiatedDisconnectByUser => "Bağlantı kesildi",
        ExtendedDisconnectReasonCode.exDiscReasonServerIdleTimeout => "Boşta kalma süresi doldu",
        ExtendedDisconnectReasonCode.exDiscReasonServerLogonTimeout => "Oturum açma süresi doldu",
        ExtendedDisconnectReasonCode.exDiscReasonReplacedByOtherConnection => "Oturum başka bir bağlantıya geçti",
        ExtendedDisconnectReasonCode.exDiscReasonServerDeniedConnection or ExtendedDisconnectReasonCode.exDiscReasonServerDeniedConnectionFips => "Sunucu bağlantıyı reddetti",
        ExtendedDisconnectReasonCode.exDiscReasonServerInsufficientPrivileges => "Bu kullanıcının bağlanma yetkisi yok",
        ExtendedDisconnectReasonCode.exDiscReasonShutdown => "Sunucu kapatıldı",
        ExtendedDisconnectReasonCode.exDiscReasonReboot => "Sunucu yeniden başlatılıyor",
        >= ExtendedDisconnectReasonCode.exDiscReasonLicenseInternal and <= ExtendedDisconnectReasonCode.exDiscReasonLicenseCreatingLicStoreAccDenied => $"Lisans hatası (kod {(int)extended})",
        ExtendedDisconnectReasonCode.exDiscReasonRdpEncInvalidCredentials => "Kullanıcı adı veya parola hatalı",
        _ => reason switch
        {
            1 or 2 => "Bağlantı kesildi",
            3 => "Sunucu bağlantıyı kapattı",
            260 or 520 or 1288 or 1540 => "Sunucu bulunamadı",
            264 or 1796 => "Bağlantı zaman aşımına uğradı",
            516 => "Sunucuya ulaşılamadı",
            2055 => "Kullanıcı adı veya parola hatalı",
            2308 => "Bağlantı koptu",
            _ => $"Bağlantı sonlandı (kod {reason}, ek kod {(int)extended})"
        }
    };

    /// <summary>
    /// Only failures name a reason; arbitration codes and warnings (-2..-7, 2, 3) belong to the
    /// remote logon screen and leave the status as it is.
    /// </summary>
    private static string? LogonErrorText(int code) => code switch
    {
        -1 => "Erişim reddedildi",
        0 or unchecked((int)0xC000006D) => "Kullanıcı adı veya parola hatalı",
        1 or unchecked((int)0xC0000224) => "Parolanın süresi dolmuş, değiştirilmesi gerekiyor",
        unchecked((int)0xC000006E) => "Hesap kısıtlaması nedeniyle oturum açılamadı",
        _ => null
    };

    private static int Fit(int wanted, int area) => Math.Clamp(wanted > 0 ? wanted : area, 200, 8192);

    private sealed class RdpControl() : WinForms.AxHost(ClassId)
    {
        // Fields, not properties: the WinForms designer analyzer asks properties of a control for
        // serialization settings.
        public bool Started;
        public object? Client;
        public (string Name, Delegate Handler)[] Handlers = [];
    }
}
