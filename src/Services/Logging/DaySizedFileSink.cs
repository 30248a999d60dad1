/*
 * Serilog sink that writes each event as one formatted line into a text file per day, splitting a
 * day into at most five parts of up to _maxBytes each. Emit formats the event, then, under a lock,
 * runs Cleanup once per calendar day, asks ChoosePath for a part with room, and appends the bytes.
 * The lock covers the cleanup marker, the full-warning flag, and the size check together with the
 * append that follows it, so two threads cannot both decide that the same part has room. Format
 * masks secrets through LogSanitizer before any text reaches disk.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Serilog.Core;
using Serilog.Events;

namespace RdpMAN.Services.Logging;

// Günlük dosyaları: dd-MM-yyyy.txt, dolunca dd-MM-yyyy-2.txt, sonra -3/-4/-5; hepsi
// dolarsa yeni kayıt yazılmaz. Her yazmada dosya ekleme kipinde, okuma/yazma/silme
// paylaşımıyla ayrı açılır ve yol her yazmada yeniden seçilir.
public sealed class DaySizedFileSink : ILogEventSink
{
    /// <summary>
    /// The default limit is 1024³ bytes, one GiB per part, unless the constructor is given another
    /// limit.
    /// </summary>
    public const long DefaultMaxBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// Today counts as one of the kept days, so Cleanup keeps today and the three days before it.
    /// </summary>
    public const int KeepDays = 4;
    public const int MaxParts = 5;

    /// <summary>
    /// Matches only names this sink writes: dd-MM-yyyy.txt and suffixes -2 to -9. Other .txt files
    /// in the folder are never deleted.
    /// </summary>
    private static readonly Regex FileName = new(
        @"^(?<d>\d{2}-\d{2}-\d{4})(?:-(?<p>[2-9]))?\.txt$", RegexOptions.Compiled);
    /// <summary>
    /// UTF-8 without a byte-order mark, so appending to an existing file never inserts a BOM in the
    /// middle of the file.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly string _folder;
    private readonly long _maxBytes;
    private readonly object _gate = new();
    /// <summary>
    /// The day for which Cleanup last ran. MinValue forces a run on the first event.
    /// </summary>
    private DateTime _cleanedFor = DateTime.MinValue;
    /// <summary>
    /// Set once the all-parts-full notice is written, so the notice appears at most once per sink
    /// instance, not once per day.
    /// </summary>
    private bool _fullWarned;

    public DaySizedFileSink(string folder, long maxBytes = DefaultMaxBytes)
    {
        _folder = folder;
        _maxBytes = maxBytes;
    }

    public void Emit(LogEvent logEvent)
    {
        try
        {
            var text = Format(logEvent);
            lock (_gate)
            {
                // The file is chosen by the local write time, while the line shows the event's own
                // timestamp.
                var now = DateTime.Now;
                // Called on every write, so a folder deleted while the app runs is created again.
                Directory.CreateDirectory(_folder);
                if (_cleanedFor.Date != now.Date)
                {
                    Cleanup(now.Date);
                    _cleanedFor = now.Date;
                }
                // The limit is compared with the UTF-8 byte count of the line, not its character
                // count.
                var path = ChoosePath(now.Date, Utf8.GetByteCount(text));
                if (path is null)
                {
                    return;
                }
                // ReadWrite and Delete sharing lets other handles read, rename or delete the file
                // while this append holds it open.
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                var bytes = Utf8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Yazılamazsa bu kayıt atılır, uygulama akışı durmaz.
        }
    }

    // 1'inden 5'e sırayla denenir: sığan ya da boş ilk dosya seçilir, hepsi doluysa null.
    private string? ChoosePath(DateTime day, int incoming)
    {
        for (var part = 1; part <= MaxParts; part++)
        {
            var path = Path.Combine(_folder, NameFor(day, part));
            var size = File.Exists(path) ? new FileInfo(path).Length : 0;
            // Example: with a 1000-byte limit, a 990-byte part 1 and a 20-byte line, 1010 exceeds
            // the limit, so part 2 is tried. An empty or missing part always accepts the line,
            // even one longer than the limit.
            if (size + incoming <= _maxBytes || size == 0)
            {
                return path;
            }
        }
        if (!_fullWarned)
        {
            _fullWarned = true;
            // The notice is appended to the last part whatever its size.
            var last = Path.Combine(_folder, NameFor(day, MaxParts));
            try
            {
                using var stream = new FileStream(last, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [WRN] " +
                           $"Log: gunluk {MaxParts} dosya doldu, yeni kayit yazilmiyor.{Environment.NewLine}";
                var bytes = Utf8.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
            }
            catch (IOException)
            {
            }
        }
        return null;
    }

    // Yalnız bu biçimdeki adlardan, tarihi son KeepDays günden eski olanlar silinir.
    private void Cleanup(DateTime today)
    {
        // For today D, oldest is D-3, so files dated D-3 to D stay and files from D-4 or earlier
        // are deleted.
        var oldest = today.AddDays(-(KeepDays - 1));
        foreach (var file in Directory.EnumerateFiles(_folder, "*.txt"))
        {
            var match = FileName.Match(Path.GetFileName(file));
            if (!match.Success)
            {
                continue;
            }
            // Names that fit the pattern but are not real dates, such as a 31st of February, are
            // skipped.
            if (!DateTime.TryParseExact(match.Groups["d"].Value, "dd-MM-yyyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            {
                continue;
            }
            if (day >= oldest)
            {
                continue;
            }
            try
            {
                // A file that cannot be deleted stays until the next cleanup, which runs on the
                // next calendar day.
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Part 1 has no suffix, so parts 1 and 3 of one day are dd-MM-yyyy.txt and dd-MM-yyyy-3.txt.
    /// Invariant culture keeps the digits and separators fixed.
    /// </summary>
    public static string NameFor(DateTime day, int part) =>
        part <= 1
            ? day.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) + ".txt"
            : day.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) + $"-{part}.txt";

    private static string Format(LogEvent logEvent)
    {
        // Any level beyond Error, which means Fatal, maps to FTL.
        var level = logEvent.Level switch
        {
            LogEventLevel.Verbose => "VRB",
            LogEventLevel.Debug => "DBG",
            LogEventLevel.Information => "INF",
            LogEventLevel.Warning => "WRN",
            LogEventLevel.Error => "ERR",
            _ => "FTL",
        };
        // SourceContext renders as a quoted string, so the quotes are trimmed. Only the last
        // dotted segment is kept: "A.B.AppDatabase" becomes AppDatabase, while a name with a
        // trailing dot is kept whole.
        var context = logEvent.Properties.TryGetValue("SourceContext", out var source)
            ? source.ToString().Trim('"')
            : "";
        var lastDot = context.LastIndexOf('.');
        if (lastDot >= 0 && lastDot < context.Length - 1)
        {
            context = context[(lastDot + 1)..];
        }
        var builder = new StringBuilder();
        builder.Append(logEvent.Timestamp.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff",
                CultureInfo.InvariantCulture))
            .Append(" [").Append(level).Append("] ");
        if (context.Length > 0)
        {
            builder.Append(context).Append(": ");
        }
        builder.Append(LogSanitizer.Clean(logEvent.RenderMessage(CultureInfo.InvariantCulture)));
        if (logEvent.Exception is not null)
        {
            // Hata metni de temizlenir: SqliteException mesajları SQL ve anahtar içerebilir.
            builder.Append(" | ").Append(logEvent.Exception.GetType().Name).Append(": ")
                .Append(LogSanitizer.Clean(logEvent.Exception.Message.ReplaceLineEndings(" ")));
        }
        builder.AppendLine();
        return builder.ToString();
    }
}
