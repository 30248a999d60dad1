/*
 * Implements the client side of the RFB protocol over one TCP connection. ConnectAsync runs the
 * version, security and init exchange on the caller, then queues the pixel format, encodings and a
 * first update request and starts two background threads. SendLoop writes queued messages in
 * order. ReadLoop decodes server messages into a local frame buffer and asks for the next update
 * after each one. The frame and its size are shared with callers under one lock. Dispose or End
 * shuts the connection down, and _ended ensures Closed is raised at most once.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Rectangle = System.Drawing.Rectangle;

namespace RdpMAN.Services;

// Sunucunun reddettiği bağlantı; metni kullanıcıya gösterilir.
public sealed class VncException(string message) : Exception(message);

// Arayüzsüz RFB (VNC) istemcisi: el sıkışma, VNC parolası, 32 bit ham ve copy-rect
// güncellemeler, fare, tuş ve pano metni. Bir okuma ve bir gönderim iş parçacığı çalışır;
// olaylar okuma iş parçacığından gelir.
public sealed class VncClient : IDisposable
{
    /// <summary>
    /// Encoding numbers as sent in SetEncodings. -223 is the DesktopSize pseudo-encoding, which
    /// tells the server the client handles changes in screen size.
    /// </summary>
    private const int Raw = 0, CopyRect = 1, DesktopSize = -223;

    private readonly TcpClient _tcp = new() { NoDelay = true };
    /// <summary>
    /// After the handshake every outgoing message passes through this queue, so only the sender
    /// thread writes to the stream.
    /// </summary>
    private readonly BlockingCollection<byte[]> _outbox = new();
    /// <summary>
    /// Guards _frame, Width and Height between the read thread and ReadFrame callers.
    /// </summary>
    private readonly object _gate = new();
    private NetworkStream _stream = null!;
    private Thread? _sender;
    private int[] _frame = [];
    /// <summary>
    /// Set to 1 by Dispose or by the first End. End checks it, so Closed is raised at most once and
    /// never after Dispose.
    /// </summary>
    private int _ended;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public string Name { get; private set; } = "";

    // Bir güncelleme iletisinde değişen alanın tamamı.
    public event Action<Rectangle>? FrameUpdated;
    public event Action<string>? ClipboardText;
    // Bağlantı Dispose dışında bittiğinde, nedeniyle.
    public event Action<string>? Closed;

    public async Task ConnectAsync(string host, int port, string password, CancellationToken cancellationToken = default)
    {
        // Disposing the socket on cancellation aborts a connect or read that is waiting on the
        // network.
        using var closeOnCancel = cancellationToken.Register(_tcp.Dispose);
        await _tcp.ConnectAsync(host, port, cancellationToken);
        _stream = _tcp.GetStream();

        var version = Encoding.ASCII.GetString(await ReadAsync(12, cancellationToken));
        if (!version.StartsWith("RFB 003.", StringComparison.Ordinal))
            throw new VncException("Sunucu VNC konuşmuyor");
        // The three digits after RFB 003. give the minor version. 8 and above is answered as 3.8,
        // 7 as 3.7, and any other as 3.3, so a 3.5 server gets 3.3.
        var minor = int.Parse(version.AsSpan(8, 3));
        minor = minor >= 8 ? 8 : minor == 7 ? 7 : 3;
        await WriteAsync(Encoding.ASCII.GetBytes($"RFB 003.00{minor}\n"), cancellationToken);

        int security;
        if (minor == 3)
        {
            // In 3.3 the server chooses the security type itself and sends it as a 4-byte number.
            security = (int)await ReadU32Async(cancellationToken);
        }
        else
        {
            var types = await ReadAsync((await ReadAsync(1, cancellationToken))[0], cancellationToken);
            // None (1) is preferred over VNC password (2). An empty list means refusal (0) with a
            // reason to follow, and a list with neither type gives -1.
            security = types.Contains((byte)1) ? 1 : types.Contains((byte)2) ? 2 : types.Length == 0 ? 0 : -1;
            if (security > 0) await WriteAsync([(byte)security], cancellationToken);
        }
        if (security == 0)
            throw new VncException("VNC sunucusu bağlantıyı reddetti: " + await ReadReasonAsync(cancellationToken));
        if (security == 2)
        {
            var challenge = await ReadAsync(16, cancellationToken);
            // The 16-byte challenge is answered with its DES encryption under the key derived from
            // the password.
            await WriteAsync(Answer(password, challenge), cancellationToken);
        }
        else if (security != 1)
        {
            throw new VncException("VNC sunucusu desteklenen bir güvenlik türü sunmuyor");
        }
        // 3.8 her türde, öncekiler yalnız VNC parolasında sonuç yollar.
        if ((minor == 8 || security == 2) && await ReadU32Async(cancellationToken) != 0)
        {
            var reason = minor == 8 ? await ReadReasonAsync(cancellationToken) : "";
            throw new VncException(reason.Length > 0 ? $"VNC parolası reddedildi: {reason}" : "VNC parolası reddedildi");
        }

        // ClientInit with the shared flag set to 1 asks the server to keep other viewers
        // connected.
        await WriteAsync([1], cancellationToken);
        // ServerInit holds width and height, a 16-byte pixel format that is replaced below, and
        // the name length at offset 20.
        var init = await ReadAsync(24, cancellationToken);
        Resize(BinaryPrimitives.ReadUInt16BigEndian(init), BinaryPrimitives.ReadUInt16BigEndian(init.AsSpan(2)));
        Name = Encoding.UTF8.GetString(await ReadAsync((int)BinaryPrimitives.ReadUInt32BigEndian(init.AsSpan(20)), cancellationToken));

        // 32 bit, little-endian, R<<16|G<<8|B: bellekte BGRA, WPF'in Bgr32 düzeni.
        Send([0, 0, 0, 0, 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0]);
        // SetEncodings: type 2, one padding byte, a count of 3, then the encodings as signed
        // 32-bit values in order of preference, CopyRect first.
        var encodings = new byte[16];
        encodings[0] = 2;
        BinaryPrimitives.WriteUInt16BigEndian(encodings.AsSpan(2), 3);
        BinaryPrimitives.WriteInt32BigEndian(encodings.AsSpan(4), CopyRect);
        BinaryPrimitives.WriteInt32BigEndian(encodings.AsSpan(8), Raw);
        BinaryPrimitives.WriteInt32BigEndian(encodings.AsSpan(12), DesktopSize);
        Send(encodings);
        // These messages are only queued. The sender thread started below writes them in order,
        // after the handshake bytes that went straight to the stream.
        RequestUpdate(incremental: false);

        _sender = new Thread(SendLoop) { IsBackground = true, Name = "VNC gonderim" };
        _sender.Start();
        // The read thread is not kept; it ends on its own when the stream fails or closes.
        new Thread(ReadLoop) { IsBackground = true, Name = "VNC okuma" }.Start();
    }

    // Düğmeler: 1 sol, 2 orta, 4 sağ, 8 tekerlek yukarı, 16 tekerlek aşağı.
    public void SendPointer(int x, int y, int buttons)
    {
        // PointerEvent: type 5, the button mask, then x and y as 16-bit big-endian values.
        var message = new byte[6];
        message[0] = 5;
        message[1] = (byte)buttons;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)x);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), (ushort)y);
        Send(message);
    }

    public void SendKey(uint keysym, bool down)
    {
        var message = new byte[8];
        message[0] = 4;
        // KeyEvent: type 4, the down flag, two padding bytes, then the keysym at offset 4.
        message[1] = down ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), keysym);
        Send(message);
    }

    public void SendClipboard(string text)
    {
        // ClientCutText carries Latin-1 text: type 6, three padding bytes, the length, then the
        // bytes.
        var bytes = Encoding.Latin1.GetBytes(text);
        var message = new byte[8 + bytes.Length];
        message[0] = 6;
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), (uint)bytes.Length);
        bytes.CopyTo(message, 8);
        Send(message);
    }

    // Çerçeve arabelleği (Width x Height, satır satır BGRA) kilit altında okunur.
    public void ReadFrame(Action<int[], int, int> read)
    {
        // The callback runs while the lock is held, so the read thread waits for it. A resize
        // replaces the array, so the callback should not keep it after it returns.
        lock (_gate) read(_frame, Width, Height);
    }

    public void Dispose()
    {
        // Marking the client ended first makes the End triggered by the closing socket return
        // early, so Dispose raises no Closed.
        Interlocked.Exchange(ref _ended, 1);
        _outbox.CompleteAdding();
        // Sıradaki iletiler gönderilsin; sunucu okumuyorsa beklemeden kapanır.
        _sender?.Join(TimeSpan.FromSeconds(1));
        // Closing the socket also ends a ReadLoop that is blocked in a read.
        _tcp.Dispose();
    }

    // RFC 6143: her parola baytının bitleri ters çevrilip DES anahtarı olur, 16 baytlık soru ECB ile şifrelenir.
    private static byte[] Answer(string password, byte[] challenge)
    {
        var key = new byte[8];
        var bytes = Encoding.Latin1.GetBytes(password);
        // Only the first 8 password bytes count, and missing ones stay zero. Each byte is
        // bit-reversed: 'a' (0x61) becomes 0x86.
        for (var i = 0; i < Math.Min(8, bytes.Length); i++)
            for (var bit = 0; bit < 8; bit++)
                if ((bytes[i] >> bit & 1) != 0) key[i] |= (byte)(0x80 >> bit);
        using var des = DES.Create();
        des.Key = key;
        // The 16-byte challenge is exactly two DES blocks, so no padding is needed.
        return des.EncryptEcb(challenge, PaddingMode.None);
    }

    private void RequestUpdate(bool incremental)
    {
        var message = new byte[10];
        message[0] = 3;
        message[1] = incremental ? (byte)1 : (byte)0;
        // Bytes 2 to 5 stay zero, so every request covers the whole screen from 0,0.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(6), (ushort)Width);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(8), (ushort)Height);
        Send(message);
    }

    private void Send(byte[] message)
    {
        try
        {
            // Add throws InvalidOperationException once CompleteAdding has been called.
            _outbox.Add(message);
        }
        catch (InvalidOperationException)
        {
            // Kapanmış istemciye yollanan ileti düşer.
        }
    }

    private void SendLoop()
    {
        try
        {
            // The loop ends normally once the queue is completed and drained. A write failure
            // closes the client through End.
            foreach (var message in _outbox.GetConsumingEnumerable()) _stream.Write(message);
        }
        catch (Exception ex)
        {
            End(ex);
        }
    }

    private void ReadLoop()
    {
        try
        {
            var header = new byte[12];
            while (true)
            {
                // The first byte is the message type. The 12-byte header buffer is reused for the
                // rest of each message and for rectangle headers.
                _stream.ReadExactly(header.AsSpan(0, 1));
                switch (header[0])
                {
                    case 0:
                        _stream.ReadExactly(header.AsSpan(0, 3));
                        var resized = ReadUpdate(BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(1)), header);
                        // The next update is requested only after this one is applied. After a
                        // resize the request is a full one, so the new blank frame gets filled.
                        RequestUpdate(incremental: !resized);
                        break;
                    // Bell has no payload and is ignored.
                    case 2:
                        break;
                    case 3:
                        // ServerCutText: three padding bytes, then a 4-byte length at offset 3.
                        _stream.ReadExactly(header.AsSpan(0, 7));
                        var text = new byte[BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(3))];
                        _stream.ReadExactly(text);
                        ClipboardText?.Invoke(Encoding.Latin1.GetString(text));
                        break;
                    default:
                        // An unknown type cannot be skipped because its length is unknown, so the
                        // connection ends with this message.
                        throw new VncException($"VNC sunucusu bilinmeyen ileti yolladı ({header[0]})");
                }
            }
        }
        catch (Exception ex)
        {
            End(ex);
        }
    }

    // Bir FramebufferUpdate'in dikdörtgenlerini uygular; ekran boyu değiştiyse true.
    private bool ReadUpdate(int count, byte[] header)
    {
        var changed = Rectangle.Empty;
        var resized = false;
        for (var i = 0; i < count; i++)
        {
            // Each rectangle header is 12 bytes: x, y, width, height and the signed encoding
            // number.
            _stream.ReadExactly(header);
            var rect = new Rectangle(BinaryPrimitives.ReadUInt16BigEndian(header), BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)),
                BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)), BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(6)));
            switch (BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8)))
            {
                case Raw:
                    // Ağdan okuma kilit dışında; çerçeveye yalnız kopya kilit altında yazılır.
                    var data = new int[rect.Width * rect.Height];
                    // Pixels arrive as 4-byte little-endian values in the requested format, so on
                    // a little-endian machine the bytes go straight into the int array.
                    _stream.ReadExactly(MemoryMarshal.AsBytes(data.AsSpan()));
                    lock (_gate)
                    {
                        // The frame's row stride is Width, so source row r lands at (rect.Y + r) *
                        // Width + rect.X.
                        for (var row = 0; row < rect.Height; row++)
                            Array.Copy(data, row * rect.Width, _frame, (rect.Y + row) * Width + rect.X, rect.Width);
                    }
                    break;
                case CopyRect:
                    _stream.ReadExactly(header.AsSpan(0, 4));
                    // CopyRect carries only the source x and y; the pixels come from the local
                    // frame.
                    Copy(BinaryPrimitives.ReadUInt16BigEndian(header), BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)), rect);
                    break;
                case DesktopSize:
                    Resize(rect.Width, rect.Height);
                    resized = true;
                    // After a resize the whole new screen counts as changed.
                    rect = new Rectangle(0, 0, rect.Width, rect.Height);
                    break;
                default:
                    throw new VncException("VNC sunucusu istenmeyen bir kodlama yolladı");
            }
            // All rectangles are merged into one bounding box: (0,0,10,10) and (20,5,5,5) give
            // (0,0,25,10).
            changed = changed.IsEmpty ? rect : Rectangle.Union(changed, rect);
        }
        // Raised once per update message on the read thread, after the lock has been released.
        if (!changed.IsEmpty) FrameUpdated?.Invoke(changed);
        return resized;
    }

    private void Copy(int sourceX, int sourceY, Rectangle target)
    {
        lock (_gate)
        {
            // Örtüşen alanda satırlar, kaynağın üzerine yazılmayacak sırayla kopyalanır.
            var down = target.Y > sourceY;
            for (var i = 0; i < target.Height; i++)
            {
                // When the target lies below the source, rows are copied bottom up. For a one-row
                // shift down, this reads row 11 as source before it is written as target.
                // Array.Copy handles overlap within a row.
                var row = down ? target.Height - 1 - i : i;
                Array.Copy(_frame, (sourceY + row) * Width + sourceX, _frame, (target.Y + row) * Width + target.X, target.Width);
            }
        }
    }

    private void Resize(int width, int height)
    {
        lock (_gate)
        {
            Width = width;
            Height = height;
            // The new buffer starts zeroed and the old pixels are dropped. The full update
            // requested after a resize refills it.
            _frame = new int[width * height];
        }
    }

    private void End(Exception ex)
    {
        // Only the first caller goes on; later failures from the other thread are ignored.
        if (Interlocked.Exchange(ref _ended, 1) != 0) return;
        _outbox.CompleteAdding();
        _tcp.Dispose();
        // Closed is raised on whichever thread failed, read or sender.
        Closed?.Invoke(ex switch
        {
            EndOfStreamException => "Sunucu oturumu kapattı",
            VncException => ex.Message,
            _ => "VNC bağlantısı koptu: " + ex.Message
        });
    }

    private async Task<byte[]> ReadAsync(int count, CancellationToken cancellationToken)
    {
        var buffer = new byte[count];
        // ReadExactlyAsync throws EndOfStreamException if the server closes before count bytes
        // arrive.
        await _stream.ReadExactlyAsync(buffer, cancellationToken);
        return buffer;
    }

    private async Task<uint> ReadU32Async(CancellationToken cancellationToken) =>
        BinaryPrimitives.ReadUInt32BigEndian(await ReadAsync(4, cancellationToken));

    private async Task<string> ReadReasonAsync(CancellationToken cancellationToken) =>
        Encoding.UTF8.GetString(await ReadAsync((int)await ReadU32Async(cancellationToken), cancellationToken));

    private Task WriteAsync(byte[] data, CancellationToken cancellationToken) =>
        _stream.WriteAsync(data, cancellationToken).AsTask();
}
