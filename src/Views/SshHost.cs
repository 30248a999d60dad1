/*
 * Hosts one SSH terminal tab. Connect gets a credential, then a background task opens an SshClient
 * and a shell stream, feeds the output into _screen and queues a redraw of the read-only text box.
 * Key presses and pasted text become terminal input and are written to the shell under _gate,
 * which the task and Disconnect also take when handing the client and shell over. Every Connect
 * increments _generation and cancels the previous session, so late reports from an older task are
 * dropped. Finished lines can be appended to a log file with the password masked.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using RdpMAN.Models;
using RdpMAN.Services;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

// Bir ssh sekmesi: kabuk çıktısı düz metin olarak gösterilir, tuşlar ve yapıştırılan metin kabuğa gider.
public sealed class SshHost : UserControl, IDisposable
{
    private static readonly ILogger Log = AppLog.For<SshHost>();

    private readonly SessionTabVM _tab;
    private readonly ScrollViewer _scroll;
    private readonly TextBox _text;
    /// <summary>
    /// Starts at 80 by 24; Connect and Fit resize it to the view. It is locked on itself because
    /// the read task feeds it and the UI thread reads it.
    /// </summary>
    private readonly TerminalScreen _screen = new(80, 24);
    // Guards _client and _shell between the UI thread and the connect task.
    private readonly object _gate = new();
    /// <summary>
    /// Guards _log, which the read task writes and the UI thread opens and closes.
    /// </summary>
    private readonly object _logGate = new();
    private SshClient? _client;
    private ShellStream? _shell;
    private CancellationTokenSource? _session;
    private StreamWriter? _log;
    private string _password = "";
    /// <summary>
    /// Incremented by each Connect. A task carries its own number, and its reports apply only while
    /// that number still matches.
    /// </summary>
    private int _generation;
    /// <summary>
    /// 1 while a Refresh is posted and not yet run; the read task and the UI thread swap it
    /// atomically.
    /// </summary>
    private int _refreshQueued;
    private bool _disposed;

    public SshHost(SessionTabVM tab)
    {
        _tab = tab;
        _text = new TextBox
        {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            IsUndoEnabled = false,
            TextWrapping = TextWrapping.NoWrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(6),
            FontFamily = new FontFamily("Consolas, Courier New"),
            FontSize = 14,
        };
        _text.SetResourceReference(ForegroundProperty, "TextBrush");
        _text.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextBrush");
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
            Content = _text,
        };
        Content = _scroll;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");

        _screen.LineCompleted = WriteLog;
        PreviewKeyDown += OnKey;
        PreviewTextInput += OnText;
        SizeChanged += (_, _) => Fit();
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue) Dispatcher.BeginInvoke(DispatcherPriority.Input, () => _text.Focus());
        };
        _tab.PropertyChanged += OnTabChanged;
        // Waits for the window to take the host in, so the logon prompt has an owner.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, Connect);
    }

    private void OnTabChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A change of ConnectGeneration asks for a reconnect; a LogRequest starts a new log file.
        if (e.PropertyName == nameof(SessionTabVM.ConnectGeneration)) Connect();
        else if (e.PropertyName == nameof(SessionTabVM.LogRequest)) StartLog();
    }

    private void Connect()
    {
        if (_disposed) return;
        var generation = ++_generation;
        // The old session is cancelled before the credential prompt, so its task cannot report
        // over the new one.
        Disconnect();
        _tab.Status = "Bağlanıyor";
        // PromptPassword forces the logon prompt even when the tab holds a credential.
        var credential = _tab.PromptPassword ? null : _tab.Credential;
        if (credential is null)
        {
            var owner = Window.GetWindow(this) ?? Application.Current.MainWindow;
            credential = WindowsLogonPrompt.Ask(owner is null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle, _tab.Host);
            // The prompt is modal: the tab may have been closed or reconnected meanwhile.
            if (_disposed || generation != _generation) return;
            if (credential is null)
            {
                _tab.Status = "Kimlik bilgisi girilmedi";
                return;
            }
        }
        // Kept for WriteLog, which masks it in logged lines.
        _password = credential.Password;
        var (columns, rows) = Measure();
        // Sized before the task starts, so the shell opens with the same columns and rows as the
        // screen.
        lock (_screen) _screen.Resize(columns, rows);
        var session = _session = new CancellationTokenSource();
        // The token is captured here because later calls replace or clear _session.
        _ = Task.Run(() => RunAsync(generation, credential, columns, rows, session.Token));
    }

    private async Task RunAsync(int generation, SessionCredential credential, int columns, int rows, CancellationToken token)
    {
        // Domain\user as the account was entered; an empty domain leaves the bare user name.
        var user = credential.Label;
        using var password = new PasswordAuthenticationMethod(user, credential.Password);
        using var keyboard = new KeyboardInteractiveAuthenticationMethod(user);
        // Servers that ask keyboard-interactive questions get the same password for every prompt.
        keyboard.AuthenticationPrompt += (_, e) =>
        {
            foreach (var prompt in e.Prompts) prompt.Response = credential.Password;
        };
        var client = new SshClient(new ConnectionInfo(_tab.Host, _tab.Port, user, password, keyboard));
        ShellStream? shell = null;
        bool owned = false, opened = false;
        try
        {
            await client.ConnectAsync(token);
            // Stores the client in _client only if no disconnect has happened; otherwise the
            // finally block disposes it.
            owned = Own(() => _client = client, token);
            if (!owned) return;
            var version = SshVersion.Of(client.ConnectionInfo.ServerVersion ?? "");
            Report(generation, "Bağlandı", () => _tab.VersionSeen?.Invoke(version));
            shell = client.CreateShellStream("xterm-256color", (uint)columns, (uint)rows, 0, 0, 65536);
            opened = Own(() => _shell = shell, token);
            if (!opened) return;
            Log.LogInformation("SSH oturumu acildi sunucu={Host} port={Port} surum={Version}", _tab.Host, _tab.Port, version);
            Report(generation, "Oturum açıldı");
            // One decoder across all reads keeps a UTF-8 character that is split between two reads
            // intact. chars is sized with GetMaxCharCount, so a full buffer always fits.
            var decoder = Encoding.UTF8.GetDecoder();
            var bytes = new byte[16384];
            var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            int read;
            // Read waits for data and gives 0 once the channel is closed or the stream disposed.
            while ((read = shell.Read(bytes, 0, bytes.Length)) > 0)
            {
                Show(new string(chars, 0, decoder.GetChars(bytes, 0, read, chars, 0)));
            }
            // A zero read after cancellation means Disconnect closed the stream, so no closed
            // status is reported.
            if (token.IsCancellationRequested) return;
            Log.LogInformation("SSH oturumu kapandi sunucu={Host}", _tab.Host);
            Report(generation, "Oturum kapandı");
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            Log.LogWarning("SSH baglantisi basarisiz sunucu={Host} port={Port} hata={Error}", _tab.Host, _tab.Port, ex.Message);
            // A failure of no known kind counts as a dropped connection after the shell opened,
            // and as a failed connect with the exception text before that.
            Report(generation, ex switch
            {
                SshAuthenticationException => "Kullanıcı adı veya şifre hatalı",
                SocketException => "Sunucuya ulaşılamadı",
                SshOperationTimeoutException => "Sunucu yanıt vermedi",
                _ when opened => "Bağlantı koptu",
                _ => "Bağlantı kurulamadı: " + ex.Message,
            });
        }
        catch
        {
            // A disconnect on purpose (reconnect, tab closed) ends the task quietly.
        }
        finally
        {
            // What was not handed over to the fields is released here; the rest by Disconnect.
            if (!opened) shell?.Dispose();
            if (!owned) client.Dispose();
        }
    }

    // Hands a new connection part to the host unless a disconnect already happened.
    private bool Own(Action store, CancellationToken token)
    {
        lock (_gate)
        {
            // Disconnect cancels the token before it takes _gate. Either the store happens first
            // and Disconnect later takes and releases the part, or the cancellation is seen here
            // and RunAsync keeps the part and disposes it.
            if (token.IsCancellationRequested) return false;
            store();
            return true;
        }
    }

    private void Report(int generation, string status, Action? then = null)
    {
        // Runs on the UI thread. By then the tab may have been disposed or reconnected, which the
        // generation check catches.
        Dispatcher.BeginInvoke(() =>
        {
            if (_disposed || generation != _generation) return;
            _tab.Status = status;
            then?.Invoke();
        });
    }

    private void Disconnect()
    {
        // Own relies on this order: cancel first, then swap the fields under _gate.
        _session?.Cancel();
        _session?.Dispose();
        _session = null;
        ShellStream? shell;
        SshClient? client;
        lock (_gate)
        {
            (shell, client) = (_shell, _client);
            (_shell, _client) = (null, null);
        }
        if (shell is null && client is null) return;
        // Disconnect waits for the server; the UI does not.
        _ = Task.Run(() =>
        {
            shell?.Dispose();
            try
            {
                // Errors here are only logged at debug level, and the client is disposed either
                // way.
                client?.Disconnect();
            }
            catch (Exception ex)
            {
                Log.LogDebug("SSH baglantisi kapatilirken hata={Error}", ex.Message);
            }
            client?.Dispose();
        });
    }

    private void Show(string text)
    {
        lock (_screen) _screen.Feed(text);
        // Output that arrives while a refresh is queued is drawn by that refresh.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 0)
            Dispatcher.BeginInvoke(DispatcherPriority.Background, Refresh);
    }

    private void Refresh()
    {
        // Cleared before the screen is read, so output fed after this point posts a new refresh
        // instead of being missed.
        Interlocked.Exchange(ref _refreshQueued, 0);
        string text;
        int caret;
        lock (_screen)
        {
            text = _screen.Text;
            caret = _screen.CursorOffset;
        }
        // Follows the output only if the view was within 2 pixels of the bottom, so a user who
        // scrolled up stays in place.
        var atBottom = _scroll.VerticalOffset >= _scroll.ScrollableHeight - 2;
        var (start, length) = (_text.SelectionStart, _text.SelectionLength);
        _text.Text = text;
        // A selection being copied survives new output.
        if (length > 0 && start + length <= text.Length) _text.Select(start, length);
        else _text.CaretIndex = caret;
        if (atBottom) _scroll.ScrollToBottom();
    }

    private void OnText(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text)) return;
        // Marked handled so the read-only text box does not process the input; all typed text goes
        // to the shell.
        e.Handled = true;
        Send(e.Text);
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Ctrl+Alt is AltGr on Turkish keyboards (@, €, ...): those come as text.
        var ctrl = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == ModifierKeys.Control;
        string? send;
        // Ctrl+C copies only when text is selected. With no selection it falls through and sends
        // control character 3.
        if (ctrl && e.Key == Key.C && _text.SelectionLength > 0)
        {
            Clipboard.SetText(_text.SelectedText);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.V)
            send = Clipboard.ContainsText() ? Clipboard.GetText().Replace("\r\n", "\r").Replace('\n', '\r') : "";
        else if (ctrl && e.Key is >= Key.A and <= Key.Z)
            send = ((char)(e.Key - Key.A + 1)).ToString();
        else
            send = e.Key switch
            {
                Key.Enter => "\r",
                Key.Back => "\x7f",
                Key.Tab => "\t",
                Key.Escape => "\x1b",
                Key.Up => "\x1b[A",
                Key.Down => "\x1b[B",
                Key.Right => "\x1b[C",
                Key.Left => "\x1b[D",
                Key.Home => "\x1b[H",
                Key.End => "\x1b[F",
                Key.Insert => "\x1b[2~",
                Key.Delete => "\x1b[3~",
                Key.PageUp => "\x1b[5~",
                Key.PageDown => "\x1b[6~",
                _ => null,
            };
        // Unmapped keys stay unhandled, so ordinary typing arrives through OnText instead.
        if (send is null) return;
        e.Handled = true;
        Send(send);
    }

    private void Send(string text)
    {
        if (text.Length == 0) return;
        lock (_gate)
        {
            // Before the shell is handed over, or after a disconnect, input is dropped.
            if (_shell is null) return;
            try
            {
                _shell.Write(text);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SshException or IOException)
            {
                // The read loop reports the closed session.
                return;
            }
        }
        // Typing brings the view back to the bottom, even if it was scrolled up.
        _scroll.ScrollToBottom();
    }

    private void Fit()
    {
        var (columns, rows) = Measure();
        lock (_screen)
        {
            // A resize that leaves the cell grid unchanged sends nothing to the server.
            if (columns == _screen.Columns && rows == _screen.Rows) return;
            _screen.Resize(columns, rows);
        }
        // The screen lock is released before _gate is taken, so this method never holds both locks
        // at once.
        lock (_gate)
        {
            try
            {
                // Before the shell exists, only the screen is resized; Connect sizes the new shell
                // from Measure.
                _shell?.ChangeWindowSize((uint)columns, (uint)rows, 0, 0);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SshException)
            {
                // A closed shell has no size to change.
            }
        }
    }

    // Columns and rows of the monospace font that fit the view, less the padding and the scroll bar.
    private (int Columns, int Rows) Measure()
    {
        // Before layout the size is 0, so 80 by 24 is used.
        if (ActualWidth < 1 || ActualHeight < 1) return (80, 24);
        var cell = new FormattedText("W", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(_text.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            _text.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // A view 800 wide with 8-wide cells gives (800 - 32) / 8 = 96 columns. A view 600 high
        // with 16-high lines gives (600 - 32) / 16 = 35 rows. The minimums below keep at least 20
        // columns and 5 rows.
        var columns = (int)((ActualWidth - 32) / cell.WidthIncludingTrailingWhitespace);
        var rows = (int)((ActualHeight - 32) / (_text.FontFamily.LineSpacing * _text.FontSize));
        return (Math.Max(20, columns), Math.Max(5, rows));
    }

    private void StartLog()
    {
        lock (_logGate)
        {
            // Any previous log is closed first, so a new request switches to the tab's current
            // LogPath.
            _log?.Dispose();
            _log = null;
            try
            {
                _log = new StreamWriter(_tab.LogPath!, append: true, Encoding.UTF8) { AutoFlush = true };
                Log.LogInformation("SSH kaydi basladi sunucu={Host}", _tab.Host);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Log.LogWarning("SSH kaydi acilamadi hata={Error}", ex.Message);
            }
            // IsLogging ends false when the file could not be opened.
            _tab.IsLogging = _log is not null;
        }
    }

    // Runs on the read task for every finished line; the password never reaches the file.
    private void WriteLog(string line)
    {
        lock (_logGate)
        {
            if (_log is null) return;
            try
            {
                // The empty check matters because String.Replace throws on an empty search string.
                _log.WriteLine(_password.Length > 0 ? line.Replace(_password, "***") : line);
            }
            catch (IOException ex)
            {
                Log.LogWarning("SSH kaydi yazilamadi hata={Error}", ex.Message);
                // After a write failure, logging stops. IsLogging is reset through the dispatcher
                // because this runs on the read task.
                _log.Dispose();
                _log = null;
                Dispatcher.BeginInvoke(() => _tab.IsLogging = false);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so a pending Connect, Report or returning prompt sees the host as gone.
        _disposed = true;
        _tab.PropertyChanged -= OnTabChanged;
        Disconnect();
        lock (_logGate)
        {
            _log?.Dispose();
            _log = null;
        }
    }
}
