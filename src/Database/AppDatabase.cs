/*
 * Opens the app's SQLite database, converts a plain file into one encrypted with SQLCipher, and
 * ties every keyed connection to one fixed cipher configuration. The constructor loads the key
 * once and records whether the file already existed. Migrate first seals a plain file through
 * SealPlain, then passes a connection from Open to DbMigrations.ApplyApp. Open keys and checks the
 * first encrypted connection itself through ApplyCipher and then sets _verified. After that it
 * uses pooled connections that carry the key in their connection string.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace RdpMAN.Database;

// SQLCipher ile şifrelenmiş uygulama veritabanı.
public sealed class AppDatabase
{
    private static readonly ILogger Log = RdpMAN.Services.AppLog.For<AppDatabase>();

    private readonly string _path;
    /// <summary>
    /// The key is loaded once in the constructor. ApplyCipher rejects it unless it is exactly 64
    /// hex digits.
    /// </summary>
    private readonly string _key;
    /// <summary>
    /// This flag is set only after ApplyCipher succeeds. Until then Open checks the file header
    /// again and repeats the full cipher setup. Once it is set, Open skips the plain check and
    /// returns pooled, keyed connections.
    /// </summary>
    private bool _verified;

    /// <summary>
    /// The bundled SQLitePCL native provider is initialised once per process, before any connection
    /// of this class is created.
    /// </summary>
    static AppDatabase() => SQLitePCL.Batteries_V2.Init();

    public AppDatabase(string path)
    {
        _path = path;
        // The parent folder is created so that a first open with ReadWriteCreate can create the
        // file. A bare file name has no directory and skips this.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        _key = RdpMAN.Services.DatabaseKey.Load();
        // This is read before any open, because an open with ReadWriteCreate would create the file
        // and hide that it was missing.
        CreatedNew = !File.Exists(path);
    }

    // Nesne oluşturulurken dosya yoksa true.
    public bool CreatedNew { get; }

    // Düz SQLite dosyası anahtarsız ve havuzsuz açılır; aksi halde ilk açılış ApplyCipher ile
    // anahtarlanıp doğrulanır, sonrakiler anahtarla havuzlu açılır.
    public SqliteConnection Open()
    {
        var started = Stopwatch.GetTimestamp();
        // A plain file is opened without a key and without pooling, so SealPlain can still read
        // and replace it. A missing or empty file is not plain and takes the keyed path.
        if (!_verified && IsPlainSqlite(_path))
        {
            var plainConnection = new SqliteConnection(ConnectionString(pooled: false));
            plainConnection.Open();
            using var plainCommand = plainConnection.CreateCommand();
            plainCommand.CommandText = "PRAGMA foreign_keys = ON;";
            plainCommand.ExecuteNonQuery();
            return plainConnection;
        }
        // The first open is keyed by ApplyCipher itself, as in SealPlain: SQLCipher only takes
        // cipher_compatibility before the key is first used, and a keyed open reads at once.
        var connection = new SqliteConnection(ConnectionString(pooled: _verified));
        using var command = connection.CreateCommand();
        if (!_verified)
        {
            // İlk açılışta havuzda kalan eski bağlantılar atılır.
            SqliteConnection.ClearPool(connection);
            connection.Open();
            // If the key or policy check fails, the connection is disposed and the exception is
            // rethrown. _verified stays false, so the next Open runs every check again.
            try
            {
                ApplyCipher(command);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            _verified = true;
        }
        else
        {
            connection.Open();
        }
        // foreign_keys is a per-connection SQLite setting, so it is turned on for every
        // connection, pooled or not.
        command.CommandText = "PRAGMA foreign_keys = ON;";
        command.ExecuteNonQuery();
        Log.LogDebug("Baglanti acildi {Ms} ms", Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        return connection;
    }

    private string ConnectionString(bool pooled)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = pooled,
        };
        // Anahtar yalnız şifreli, havuzlu bağlantıya verilir.
        if (pooled)
        {
            builder.Password = _key;
        }
        return builder.ToString();
    }

    private void ApplyCipher(SqliteCommand command)
    {
        // Anahtar 64 haneli onaltılık değilse açık bir hatayla durulur.
        if (_key.Length != 64 || !_key.All(Uri.IsHexDigit))
        {
            Log.LogError("Anahtar bicimi gecersiz uzunluk={Length}", _key.Length);
            throw new RdpMAN.Services.DatabaseOwnerException("Veritabanı anahtarı bu oturumda geçersiz.");
        }
        // Varsayılan KDF yinelemesi ve sayfa boyutu açıkça ayarlanır.
        TryPragma(command, "PRAGMA cipher_default_kdf_iter = 256000;");
        TryPragma(command, "PRAGMA cipher_default_page_size = 4096;");

        try
        {
            // The format check above guarantees the literal holds only hex digits, so no quote can
            // end it early.
            command.CommandText = $"PRAGMA key = '{_key}';";
            command.ExecuteNonQuery();
        }
        catch (SqliteException ex)
        {
            Log.LogError("PRAGMA key basarisiz kod={Code}: {Message}", ex.SqliteErrorCode, ex.Message);
            throw new RdpMAN.Services.DatabaseOwnerException(
                "Veritabanı açılamadı. Belgeler\\rdpman içeriği bu oturuma ait olmayabilir. Kurulum klasöründeki Backup altındaki .txt dosyasından istemcileri içe aktarabilirsiniz.");
        }

        // Keeps the key on this connection so that DbMigrations can ATTACH the side stores, which
        // are sealed with the same key but their own salt.
        TryPragma(command, "PRAGMA cipher_store_pass = ON;");

        // SQLCipher 4 uyumluluğu.
        try
        {
            command.CommandText = "PRAGMA cipher_compatibility = 4;";
            command.ExecuteNonQuery();
        }
        catch (SqliteException ex)
        {
            Log.LogError("cipher_compatibility ayarlanamadi: {Message}", ex.Message);
            throw new CipherPolicyException();
        }

        command.CommandText = "SELECT COUNT(*) FROM sqlite_master;";
        try
        {
            command.ExecuteScalar();
        }
        catch (SqliteException ex)
        {
            Log.LogError("Veritabani okunamadi (anahtar uyusmuyor veya bozuk) kod={Code}: {Message}",
                ex.SqliteErrorCode, ex.Message);
            throw new RdpMAN.Services.DatabaseOwnerException(
                "Veritabanı açılamadı. Anahtar ile dosya uyuşmuyor veya dosya bozuk. Kurulum klasöründeki Backup altındaki .txt dosyasından istemcileri içe aktarabilirsiniz.");
        }

        command.CommandText = "PRAGMA cipher_version;";
        var version = Convert.ToString(command.ExecuteScalar()) ?? "";
        command.CommandText = "PRAGMA kdf_iter;";
        var iter = ToInt(command.ExecuteScalar());
        command.CommandText = "PRAGMA cipher_page_size;";
        var page = ToInt(command.ExecuteScalar());
        command.CommandText = "PRAGMA cipher;";
        var cipherName = Convert.ToString(command.ExecuteScalar()) ?? "";
        command.CommandText = "PRAGMA cipher_hmac_algorithm;";
        var hmac = Convert.ToString(command.ExecuteScalar()) ?? "";
        command.CommandText = "PRAGMA cipher_kdf_algorithm;";
        var kdfAlgo = Convert.ToString(command.ExecuteScalar()) ?? "";
        // Şifreleme ayarları beklenen değerlerden farklıysa açılış durdurulur.
        if (!version.StartsWith("4.", StringComparison.Ordinal)
            || iter != 256000
            || page != 4096
            || !string.Equals(cipherName, "aes-256-cbc", StringComparison.Ordinal)
            || !string.Equals(hmac, "HMAC_SHA512", StringComparison.Ordinal)
            || !string.Equals(kdfAlgo, "PBKDF2_HMAC_SHA512", StringComparison.Ordinal))
        {
            Log.LogError(
                "Sifreleme ayari beklenenden farkli surum={Version} kdf={Kdf} sayfa={Page} sifre={Cipher} hmac={Hmac} kdfAlgo={KdfName}",
                version, iter, page, cipherName, hmac, kdfAlgo);
            throw new CipherPolicyException();
        }
    }

    /// <summary>
    /// Runs one statement and ignores only SqliteException. Other exception types still propagate
    /// to the caller.
    /// </summary>
    private static void TryPragma(SqliteCommand command, string sql)
    {
        try
        {
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
        }
    }

    private static int ToInt(object? value) =>
        value is null || value is DBNull ? 0 : Convert.ToInt32(value);

    // Düz dosya önce şifrelenir, sonra uygulama şeması uygulanır.
    public void Migrate()
    {
        // Sealing comes first because Open on a still-plain file returns an unkeyed connection,
        // and the schema would then be written to the plain file.
        SealPlain();
        using (var connection = Open())
        {
            DbMigrations.ApplyApp(connection);
        }
    }

    // Düz SQLite dosyası bir kopyadan sqlcipher_export ile şifreli dosyaya aktarılır,
    // şifreli dosya doğrulanır ve asıl dosyanın yerine konur.
    private void SealPlain()
    {
        // A missing or already-encrypted file returns at once, so Migrate can call this on every
        // start.
        if (!File.Exists(_path) || !IsPlainSqlite(_path))
        {
            return;
        }
        var folder = Path.GetDirectoryName(_path) ?? Services.AppPaths.Root;
        var copyPath = Path.Combine(folder, "rdpman.copy.db");
        var sealedPath = Path.Combine(folder, "rdpman.sealed.db");
        try
        {
            // The export reads a shared copy, which leaves the original untouched until
            // File.Replace and does not wait for other handles to close.
            CopyShared(_path, copyPath);
            // A sealed file left by an earlier run is removed so that ATTACH creates a new
            // encrypted file instead of opening the old one.
            if (File.Exists(sealedPath))
            {
                File.Delete(sealedPath);
            }
            // ATTACH takes the open flags of this connection, so it must be allowed to create the
            // sealed file.
            var read = new SqliteConnectionStringBuilder
            {
                DataSource = copyPath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false,
            };
            using (var connection = new SqliteConnection(read.ToString()))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // Backslashes become forward slashes and single quotes are doubled so the path
                // fits inside the SQL literal. The key is bound as the $key parameter instead.
                var destination = sealedPath.Replace('\\', '/').Replace("'", "''");
                command.CommandText =
                    $"ATTACH DATABASE '{destination}' AS sealed KEY $key;";
                command.Parameters.AddWithValue("$key", _key);
                command.ExecuteNonQuery();
                command.Parameters.Clear();
                // sqlcipher_export copies the schema and data of the plain copy into the attached,
                // keyed database.
                command.CommandText = "SELECT sqlcipher_export('sealed');";
                command.ExecuteNonQuery();
                // sqlcipher_export leaves user_version behind; without it Migrate would build the
                // schema again over the copied tables.
                command.CommandText = $"PRAGMA sealed.user_version = {DbMigrations.UserVersion(connection)};";
                command.ExecuteNonQuery();
                command.CommandText = "DETACH DATABASE sealed;";
                command.ExecuteNonQuery();
            }
            // Pools are cleared so that no cached handle keeps the copy or the sealed file open
            // during the check and the replace.
            SqliteConnection.ClearAllPools();
            var check = new SqliteConnectionStringBuilder
            {
                DataSource = sealedPath, Mode = SqliteOpenMode.ReadWrite, Pooling = false,
            };
            // The sealed file is reopened without create rights and run through ApplyCipher, so it
            // is swapped in only after the key and cipher settings are proven on it. The
            // exceptions ApplyCipher throws are not caught below, so they reach the caller after
            // the cleanup in finally.
            using (var connection = new SqliteConnection(check.ToString()))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                ApplyCipher(command);
            }
            SqliteConnection.ClearAllPools();
            // File.Replace moves the sealed file onto _path, and the sealed name no longer exists
            // afterwards.
            File.Replace(sealedPath, _path, null);
        }
        catch (IOException)
        {
            // After an I/O or SQLite failure the plain file stays as it was, and Migrate goes on
            // to open it.
            SqliteConnection.ClearAllPools();
        }
        catch (SqliteException)
        {
            SqliteConnection.ClearAllPools();
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            if (File.Exists(copyPath))
            {
                File.Delete(copyPath);
            }
            // The sealed file is deleted only while _path still exists, so a failure after the
            // original was gone does not remove the only copy of the data.
            if (File.Exists(sealedPath) && File.Exists(_path))
            {
                File.Delete(sealedPath);
            }
            if (File.Exists(_path + ".bak"))
            {
                File.Delete(_path + ".bak");
            }
        }
    }

    // Kaynak başka bir süreçte açıkken de kopyalanabilsin diye paylaşımlı okunur.
    private static void CopyShared(string source, string destination)
    {
        using var inStream = new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite);
        // FileMode.Create truncates any copy left from an earlier run.
        using var outStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        inStream.CopyTo(outStream);
    }

    // İlk 15 bayt "SQLite format 3" imzasıysa dosya şifresizdir.
    private static bool IsPlainSqlite(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        // Sixteen bytes are read but only the first 15 are compared. A shorter file, including an
        // empty one, counts as not plain.
        var head = new byte[16];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return stream.Read(head, 0, head.Length) >= 15
            && System.Text.Encoding.ASCII.GetString(head, 0, 15) == "SQLite format 3";
    }

    /// <summary>
    /// The connection is disposed when migrate returns or throws, so the callback must not keep it.
    /// </summary>
    public void Apply(Action<SqliteConnection> migrate)
    {
        using var connection = Open();
        migrate(connection);
    }
}
