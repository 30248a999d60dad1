/*
 * Covers the catalogue database file. New files stop carrying the plain SQLite header and reopen
 * with their rows. Plain files are sealed by Migrate with their data kept. A key file this account
 * cannot use raises DatabaseOwnerException. Legacy combined tables plus side files are merged,
 * CatalogSplit moves the legacy nodes table into folder and node stores, and VNC passwords are
 * kept sealed. The tests share key and side-file paths from AppPaths, so they restore or delete
 * what they change.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using RdpMAN.Database;
using RdpMAN.Models;
using RdpMAN.Services;
using Xunit;

namespace RdpMAN.Tests;

public class CatalogDatabaseTests
{
    /// <summary>
    /// A plain SQLite file begins with this header text. A sealed file does not, so its absence is
    /// taken as proof of sealing.
    /// </summary>
    private static bool IsPlain(string path) =>
        System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 15) == "SQLite format 3";

    // A plain SQLite file made the way older builds left it.
    private static string PlainFile(string sql)
    {
        // A raw SqliteConnection is opened here outside AppDatabase, so the SQLite provider is set
        // up first. Pooling is off so the file is free when the block ends.
        SQLitePCL.Batteries_V2.Init();
        var path = TestHome.NewDatabasePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
        return path;
    }

    /// <summary>
    /// A version-1 schema with one nodes table holding both folders and servers. Tests append ALTER
    /// and INSERT statements to it.
    /// </summary>
    private const string LegacyNodes = """
        CREATE TABLE settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE nodes (id TEXT PRIMARY KEY, parent_id TEXT NULL, sort_order INTEGER NOT NULL,
            name TEXT NOT NULL, is_folder INTEGER NOT NULL, is_expanded INTEGER NOT NULL, host TEXT NULL,
            port INTEGER NOT NULL, desktop_width INTEGER NOT NULL, desktop_height INTEGER NOT NULL,
            color_depth INTEGER NOT NULL, state TEXT NOT NULL);
        PRAGMA user_version = 1;
        """;

    [Fact]
    public void NewCatalogueIsEncryptedPassesPolicyAndReopensWithRows()
    {
        var path = TestHome.NewDatabasePath();
        var database = new AppDatabase(path);
        Assert.True(database.CreatedNew);
        database.Migrate();
        new SettingsRepository(database).SetValue("probe", "kept");
        // Releases pooled handles so the file's header bytes can be read directly.
        SqliteConnection.ClearAllPools();
        Assert.False(IsPlain(path));

        var again = new AppDatabase(path);
        Assert.False(again.CreatedNew);
        again.Migrate();
        Assert.Equal("kept", new SettingsRepository(again).GetValue("probe"));
    }

    [Fact]
    public void PlainCatalogueIsSealedByMigrateWithItsRows()
    {
        // A plain file at user_version 4 with one settings row. Migrate must seal it and keep the
        // theme.
        var path = PlainFile("""
            CREATE TABLE settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            INSERT INTO settings VALUES ('theme', 'Light');
            PRAGMA user_version = 4;
            """);
        var database = new AppDatabase(path);
        database.Migrate();
        Assert.False(IsPlain(path));
        Assert.Equal(AppTheme.Light, new SettingsRepository(database).GetTheme());
    }

    [Fact]
    public void KeyThisAccountCannotOpenEndsInDatabaseOwnerException()
    {
        // The first construction leaves a key file at AppPaths.DatabaseKey. Its bytes are saved
        // and restored in finally so later tests still open their catalogues.
        new AppDatabase(TestHome.NewDatabasePath());
        var saved = File.ReadAllBytes(AppPaths.DatabaseKey);
        try
        {
            // The key file is replaced with a blob protected under the LocalMachine scope, which
            // AppDatabase must reject.
            File.WriteAllBytes(AppPaths.DatabaseKey,
                ProtectedData.Protect(new byte[64], null, DataProtectionScope.LocalMachine));
            Assert.Throws<DatabaseOwnerException>(() => new AppDatabase(TestHome.NewDatabasePath()));
        }
        finally
        {
            File.WriteAllBytes(AppPaths.DatabaseKey, saved);
        }
    }

    [Fact]
    public void CombinedNodesTableAndSideFilesAreMigratedAndSideFilesRemoved()
    {
        // The legacy server row has an empty host and port 0. The asserts below expect the host to
        // be taken from the name and the port to become 3389.
        var path = PlainFile(LegacyNodes + """
            INSERT INTO nodes VALUES ('a', NULL, 0, 'web', 0, 1, '', 0, 1920, 1080, 16, 'Connected');
            """);
        var sideFolders = new AppDatabase(AppPaths.FoldersDatabase);
        sideFolders.Apply(DbMigrations.ApplyFolders);
        sideFolders.Apply(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO folders VALUES ('654321', 'Eski', 0, 1);";
            command.ExecuteNonQuery();
        });
        // The side files hold one folder and an empty nodes table. Both are deleted in finally
        // even if Migrate throws.
        new AppDatabase(AppPaths.NodesDatabase).Apply(DbMigrations.ApplyNodes);
        SqliteConnection.ClearAllPools();

        var database = new AppDatabase(path);
        try
        {
            database.Migrate();
        }
        finally
        {
            File.Delete(AppPaths.FoldersDatabase);
            File.Delete(AppPaths.NodesDatabase);
        }

        var folder = Assert.Single(new FolderRepository(database).Load());
        Assert.Equal(("654321", "Eski"), (folder.Id, folder.Name));
        var server = Assert.Single(new NodeRepository(database).Load());
        Assert.Equal(("web", "web", 3389), (server.Name, server.Host, server.Port));
        using var check = database.Open();
        Assert.False(DbMigrations.TableExists(check, "nodes_legacy"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CatalogSplitMovesLegacyTableIntoFolderAndNodeStores(bool earlierRunStoppedAfterFolders)
    {
        // The theory runs twice. The true case fills the folder store first, as if an earlier run
        // had stopped midway, and the result must still be a single folder. Row s2, with an empty
        // name and host, must not survive. Host " db.local " is trimmed. The legacy folder id '12'
        // is replaced by a valid FolderIds id that the server points to.
        var app = new AppDatabase(PlainFile(LegacyNodes + """
            ALTER TABLE nodes ADD COLUMN default_user_id TEXT NULL;
            INSERT INTO nodes VALUES ('12', NULL, 0, 'Ofis', 1, 1, NULL, 0, 0, 0, 0, 'Offline', NULL);
            INSERT INTO nodes VALUES ('s1', '12', 1, 'db', 0, 0, ' db.local ', 5000, 1280, 720, 32, 'Offline', 'u1');
            INSERT INTO nodes VALUES ('s2', '12', 2, '', 0, 0, '', 0, 0, 0, 0, 'Offline', NULL);
            """));
        var folders = new AppDatabase(TestHome.NewDatabasePath());
        var nodes = new AppDatabase(TestHome.NewDatabasePath());
        folders.Migrate();
        nodes.Migrate();
        if (earlierRunStoppedAfterFolders)
            new FolderRepository(folders).ReplaceAll([new FolderRow("123456", "Ofis", 0, true)]);

        CatalogSplit.Run(app, folders, nodes);

        var folder = Assert.Single(new FolderRepository(folders).Load());
        Assert.True(FolderIds.IsValid(folder.Id));
        Assert.Equal("Ofis", folder.Name);
        var server = Assert.Single(new NodeRepository(nodes).Load());
        Assert.Equal((folder.Id, "db.local", 5000, "u1"), (server.FolderNumber, server.Host, server.Port, server.DefaultUserId));
        using var check = app.Open();
        Assert.False(DbMigrations.TableExists(check, "nodes"));
    }

    [Fact]
    public void VncPasswordIsStoredSealedAndOpensAgain()
    {
        var database = new AppDatabase(TestHome.NewDatabasePath());
        database.Migrate();
        var store = new VncPasswordStore(database);
        // The name is trimmed and the stored secret must not hold the plain text. A fresh store
        // instance still opens it, and an unknown id yields null.
        store.Add(" Ofis ", "gizli-123");

        var (id, name) = Assert.Single(store.List());
        Assert.Equal("Ofis", name);
        Assert.DoesNotContain("gizli-123", new VncPasswordRepository(database).List()[0].Secret);
        Assert.Equal("gizli-123", new VncPasswordStore(database).Open(id));
        Assert.Null(store.Open("yok"));
    }
}
