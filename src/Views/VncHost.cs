/*
 * Runs one VNC session inside a tab. A VncClient is created, its frame updates are collected into
 * a dirty rectangle on its reading thread, and they are painted into a WriteableBitmap shown by a
 * uniformly stretched Image. Input is translated into server terms: mouse positions are scaled to
 * server pixels with a button mask, special keys become X11 keysyms, and typed text becomes
 * character keysyms. Each Connect bumps _attempt and releases the previous client. Callbacks
 * compare their client with _client, so events from a replaced client are ignored. A change of
 * ConnectGeneration on the tab reconnects, and Dispose unsubscribes and releases.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using RdpMAN.Services;
using RdpMAN.ViewModels;
using Rectangle = System.Drawing.Rectangle;

namespace RdpMAN.Views;

// Bir VNC sekmesi: VncClient'in çerçevesini alana sığdırarak çizer; fare, klavye ve pano metni
// sunucuya gider. MainWindow her vnc sekmesi için bir tane yapar, sekme kapanınca bırakır.
public sealed class VncHost : UserControl, IDisposable
{
    private static readonly ILogger Log = AppLog.Named(nameof(VncHost));

    private readonly SessionTabVM _tab;
    private readonly MainViewModel _vm;
    /// <summary>
    /// Uniform stretch keeps the aspect ratio, which is why Pointer scales by the image's actual
    /// size rather than the control's.
    /// </summary>
    private readonly Image _screen = new() { Stretch = Stretch.Uniform };
    // Sunucuya basılı yollanan tuşlar; bırakılınca ya da odak gidince kaldırılır.
    private readonly Dictionary<Key, uint> _down = new();
    /// <summary>
    /// Guards _dirty, which the reading thread writes and the UI thread reads.
    /// </summary>
    private readonly object _dirtyGate = new();
    /// <summary>
    /// The union of areas still to paint. Empty means no Draw is queued.
    /// </summary>
    private Rectangle _dirty;
    private WriteableBitmap? _bitmap;
    private VncClient? _client;
    /// <summary>
    /// Bit mask of held mouse buttons (1 left, 2 middle, 4 right), sent with every pointer event.
    /// </summary>
    private int _buttons;
    /// <summary>
    /// Counts Connect calls. A call whose number is no longer current after the password prompt
    /// gives up.
    /// </summary>
    private int _attempt;
    private bool _disposed;

    public VncHost(SessionTabVM tab, MainViewModel vm)
    {
        _tab = tab;
        _vm = vm;
        // Needed so keyboard events reach the control; mouse down calls Focus().
        Focusable = true;
        FocusVisualStyle = null;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        RenderOptions.SetBitmapScalingMode(_screen, BitmapScalingMode.HighQuality);
        Content = _screen;
        tab.PropertyChanged += TabChanged;
        // Parola sorulacaksa pencere önce yerleşsin.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(Connect));
    }

    /// <summary>
    /// Safe to call twice. Once _disposed is set, any later Connect returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _tab.PropertyChanged -= TabChanged;
        Release();
    }

    private void TabChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SessionTabVM.ConnectGeneration)) Connect();
    }

    /// <summary>
    /// Because this is async void, every exception from ConnectAsync is caught inside and turned
    /// into a tab status.
    /// </summary>
    private async void Connect()
    {
        if (_disposed) return;
        var attempt = ++_attempt;
        // Disposes the previous client. Its queued callbacks then see client != _client and do
        // nothing.
        Release();
        _tab.Status = "Bağlanıyor";
        // A stored password is used only when the tab does not ask to prompt and names a
        // VncPasswordId. If OpenVncPassword returns null, the dialog is shown instead.
        var password = !_tab.PromptPassword && _tab.VncPasswordId is { } id ? _vm.OpenVncPassword(id) : null;
        // GetWindow returns null when the control is not in a window, in which case the main
        // window owns the dialog.
        password ??= VncPasswordDialog.Ask(Window.GetWindow(this) ?? Application.Current.MainWindow, _tab.Name, _vm);
        // Parola sorulurken sekme kapanmış ya da yeniden bağlan istenmiş olabilir.
        if (_disposed || attempt != _attempt) return;
        // Null here means the password dialog was cancelled.
        if (password is null)
        {
            _tab.Status = "Parola girilmedi";
            return;
        }

        var client = new VncClient();
        // _client is set before the await, so events raised during connecting are accepted. A
        // Connect or Dispose during the await can also release this client.
        _client = client;
        // Invalidate is subscribed directly because it does its own locking and posts its own
        // dispatcher call.
        client.FrameUpdated += Invalidate;
        client.ClipboardText += text => Dispatcher.BeginInvoke(() =>
        {
            if (client == _client) PutClipboard(text);
        });
        client.Closed += reason => Dispatcher.BeginInvoke(() =>
        {
            if (client != _client) return;
            Log.LogInformation("VNC oturumu bitti sunucu={Host} neden={Reason}", _tab.Host, reason);
            Release();
            _tab.Status = reason;
        });
        try
        {
            await client.ConnectAsync(_tab.Host, _tab.Port, password);
        }
        catch (Exception ex)
        {
            // Bırakılan istemcinin hatası sessizce biter.
            if (client != _client) return;
            Log.LogWarning("VNC baglanamadi sunucu={Host} port={Port}: {Message}", _tab.Host, _tab.Port, ex.Message);
            Release();
            // A VncException message is shown as it is; any other exception gets a prefix.
            _tab.Status = ex is VncException ? ex.Message : "VNC bağlanamadı: " + ex.Message;
            return;
        }
        // The session may have been replaced or released during the await, so a stale client must
        // not overwrite the status.
        if (client != _client) return;
        Log.LogInformation("VNC baglandi sunucu={Host} port={Port} ekran={Width}x{Height}", _tab.Host, _tab.Port, client.Width, client.Height);
        _tab.Status = "Bağlandı";
    }

    private void Release()
    {
        // Held keys and buttons are forgotten, so a new client starts with nothing pressed.
        _client?.Dispose();
        _client = null;
        _down.Clear();
        _buttons = 0;
    }

    // Okuma iş parçacığından gelir; biriken alan tek seferde çizilir.
    private void Invalidate(Rectangle rect)
    {
        lock (_dirtyGate)
        {
            // Only the first rectangle after a Draw queues a dispatcher call; later ones just grow
            // the union. For example, (0,0,10,10) followed by (20,20,5,5) gives one Draw covering
            // (0,0,25,25).
            var queued = !_dirty.IsEmpty;
            _dirty = queued ? Rectangle.Union(_dirty, rect) : rect;
            if (queued) return;
        }
        Dispatcher.BeginInvoke(Draw);
    }

    private void Draw()
    {
        Rectangle dirty;
        lock (_dirtyGate)
        {
            // The area is taken and reset under the lock, so any rectangle arriving while painting
            // queues a new Draw.
            dirty = _dirty;
            _dirty = Rectangle.Empty;
        }
        _client?.ReadFrame((pixels, width, height) =>
        {
            // On the first frame or a size change, the bitmap is recreated and the whole frame is
            // painted.
            if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
            {
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
                _screen.Source = _bitmap;
                dirty = new Rectangle(0, 0, width, height);
            }
            // Clips the area to the frame, because a union from an earlier size could reach
            // outside it. Rows are Bgr32, so the stride is width * 4.
            dirty.Intersect(new Rectangle(0, 0, width, height));
            if (!dirty.IsEmpty)
                _bitmap.WritePixels(new Int32Rect(dirty.X, dirty.Y, dirty.Width, dirty.Height), pixels, width * 4, dirty.X, dirty.Y);
        });
    }

    private static void PutClipboard(string text)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch (ExternalException ex)
        {
            // Pano başka bir programda açıkken yazılamaz.
            Log.LogWarning("VNC pano metni yazilamadi: {Message}", ex.Message);
        }
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        Focus();
        // Capture keeps moves and the release coming in while the pointer is dragged outside the
        // control.
        CaptureMouse();
        _buttons |= ButtonBit(e.ChangedButton);
        Pointer(e, _buttons);
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        _buttons &= ~ButtonBit(e.ChangedButton);
        // Capture is dropped only when no button is still held.
        if (_buttons == 0) ReleaseMouseCapture();
        Pointer(e, _buttons);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e) => Pointer(e, _buttons);

    // Tekerlek bir basış ve bırakış olarak gider: 8 yukarı, 16 aşağı.
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        Pointer(e, _buttons | (e.Delta > 0 ? 8 : 16));
        Pointer(e, _buttons);
        e.Handled = true;
    }

    /// <summary>
    /// Any other button maps to 0, so it sends a pointer event with no button change.
    /// </summary>
    private static int ButtonBit(MouseButton button) => button switch
    {
        MouseButton.Left => 1,
        MouseButton.Middle => 2,
        MouseButton.Right => 4,
        _ => 0
    };

    // Görüntü sığdırılarak çizildiği için konum sunucu piksellerine geri ölçeklenir.
    private void Pointer(MouseEventArgs e, int buttons)
    {
        // Nothing is sent before the first frame, because scaling needs the bitmap size. For
        // example, with the image 640 wide showing a 1280-pixel frame, x = 100 becomes 200.
        if (_client is null || _bitmap is null || _screen.ActualWidth <= 0 || _screen.ActualHeight <= 0) return;
        var at = e.GetPosition(_screen);
        // The clamp keeps captured positions outside the image on the edge pixel.
        var x = Math.Clamp((int)(at.X * _bitmap.PixelWidth / _screen.ActualWidth), 0, _bitmap.PixelWidth - 1);
        var y = Math.Clamp((int)(at.Y * _bitmap.PixelHeight / _screen.ActualHeight), 0, _bitmap.PixelHeight - 1);
        _client.SendPointer(x, y, buttons);
    }

    // Özel tuşlar burada gider; yazı tuşları işlenmeden bırakılır ve TextInput ile gelir.
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (_client is null) return;
        // Keys pressed with Alt arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Ctrl+V önce yerel pano metnini yollar, sonra tuşlar sunucuda yapıştırır.
        if (key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && Clipboard.ContainsText())
            _client.SendClipboard(Clipboard.GetText());
        var keysym = Keysym(key);
        // Returning unhandled lets WPF raise TextInput for printable keys.
        if (keysym == 0) return;
        // The keysym is remembered so key-up sends the same value even if the modifiers changed in
        // between.
        _down[key] = keysym;
        _client.SendKey(keysym, true);
        e.Handled = true;
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        // A key-up is sent only for keys whose key-down was sent.
        if (_client is null || !_down.Remove(e.Key == Key.System ? e.SystemKey : e.Key, out var keysym)) return;
        _client.SendKey(keysym, false);
        e.Handled = true;
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        if (_client is null || string.IsNullOrEmpty(e.Text)) return;
        // AltGr, Ctrl+Alt olarak gelir; karakter yazılırken bu tuşlar sunucuda bırakılır.
        List<uint> altGr = Keyboard.Modifiers.HasFlag(ModifierKeys.Control | ModifierKeys.Alt)
            ? _down.Values.Where(keysym => keysym is >= 0xFFE3 and <= 0xFFE4 or >= 0xFFE9 and <= 0xFFEA).ToList()
            : [];
        altGr.ForEach(keysym => _client.SendKey(keysym, false));
        foreach (var rune in e.Text.EnumerateRunes())
        {
            // Latin-1 karakterin keysym'i kendi kodudur, ötekiler 0x01000000 + Unicode.
            var keysym = rune.Value < 0x100 ? (uint)rune.Value : 0x01000000u | (uint)rune.Value;
            _client.SendKey(keysym, true);
            _client.SendKey(keysym, false);
        }
        altGr.ForEach(keysym => _client.SendKey(keysym, true));
        e.Handled = true;
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        // Keys still held when focus leaves get a key-up, so the server does not keep them
        // pressed. With no client, the record is simply cleared.
        foreach (var keysym in _down.Values) _client?.SendKey(keysym, false);
        _down.Clear();
    }

    // X11 keysym; Ctrl ya da Alt ile (AltGr değilken) harf ve rakam da buradan gider.
    private static uint Keysym(Key key)
    {
        // True only when exactly one of Ctrl or Alt is held. Both together count as AltGr, and
        // then letters come through TextInput. For example, Ctrl+C gives 'c' (0x63).
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) is ModifierKeys.Control or ModifierKeys.Alt)
        {
            if (key is >= Key.A and <= Key.Z) return 'a' + (uint)(key - Key.A);
            if (key is >= Key.D0 and <= Key.D9) return '0' + (uint)(key - Key.D0);
        }
        // F1 to F12 are consecutive, so F5 gives 0xFFBE + 4 = 0xFFC2.
        if (key is >= Key.F1 and <= Key.F12) return 0xFFBE + (uint)(key - Key.F1);
        return key switch
        {
            Key.Back => 0xFF08,
            Key.Tab => 0xFF09,
            Key.Enter => 0xFF0D,
            Key.Escape => 0xFF1B,
            Key.Home => 0xFF50,
            Key.Left => 0xFF51,
            Key.Up => 0xFF52,
            Key.Right => 0xFF53,
            Key.Down => 0xFF54,
            Key.PageUp => 0xFF55,
            Key.PageDown => 0xFF56,
            Key.End => 0xFF57,
            Key.Insert => 0xFF63,
            Key.Delete => 0xFFFF,
            Key.LeftShift => 0xFFE1,
            Key.RightShift => 0xFFE2,
            Key.LeftCtrl => 0xFFE3,
            Key.RightCtrl => 0xFFE4,
            Key.LeftAlt => 0xFFE9,
            Key.RightAlt => 0xFFEA,
            Key.LWin => 0xFFEB,
            Key.RWin => 0xFFEC,
            _ => 0
        };
    }
}
