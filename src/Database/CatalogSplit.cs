/*
 * Moves the old single nodes table, where folders and servers share rows and link through
 * parent_id, into separate folder and server stores. Run works across three databases: it reads
 * the legacy rows from the app database and rebuilds folder ids and sort numbers. It then hands
 * the resulting lists to the folder and node repositories, records the move as done in settings
 * and drops the old table. ImportLegacy applies the same mapping to a nodes_legacy table on one
 * connection, inserting rows directly instead of going through repositories. Both paths share
 * ReadLegacy, FolderOf and the same folder id remapping loop.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using RdpMAN.Models;
using RdpMAN.Services;

namespace RdpMAN.Database;

/// <summary>
/// Bağlantıları klasör ve sunucu tablolarına ayırır.
/// </summary>
public static class CatalogSplit
{
    /// <summary>
    /// Settings key whose value "done" records that the split has happened; Run reads it, and both
    /// Run and DropLegacy write it.
    /// </summary>
    private const string DoneKey = "catalog_split";

    /// <summary>Eski kataloğu klasör ve sunucu veritabanlarına taşır.</summary>
    public static void Run(AppDatabase app, AppDatabase folders, AppDatabase nodes)
    {
        using var connection = app.Open();
        // Without a legacy nodes table there is nothing to move, so only the schema version is set
        // to 3.
        if (!DbMigrations.TableExists(connection, "nodes"))
        {
            DbMigrations.SetUserVersion(connection, 3);
            return;
        }
        // If the marker is set or both target stores already have rows, the legacy data is not
        // copied again; the old table is still dropped so this branch runs at most once per table.
        // Servers are written last, so folders alone mean an earlier run stopped halfway.
        if (Setting(connection, DoneKey) == "done" ||
            (new FolderRepository(folders).Count() > 0 &&
             new NodeRepository(nodes).Count() > 0))
        {
            // Arada yazılan yeni veriyi kaybetmemek için tekrar taşıma.
            DropLegacy(connection);
            return;
        }
        var rows = ReadLegacy(connection);
        var used = new HashSet<string>(StringComparer.Ordinal);
        var folderIds = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each legacy folder id is kept when FolderIds.IsValid accepts it and it has not been
        // taken yet; otherwise FolderIds.New supplies an id given the used set. folderIds maps
        // each old id to the id that is written, and servers are linked to their folders through
        // it.
        foreach (var row in rows.Where(row => row.IsFolder))
        {
            var id = FolderIds.IsValid(row.Id) && used.Add(row.Id) ? row.Id : FolderIds.New(used);
            folderIds[row.Id] = id;
        }
        var folderList = new List<FolderRow>();
        var serverList = new List<ServerRow>();
        // no runs across both loops, so folders end up in one flat sequence. With two root folders
        // and three nested ones, roots get 0 and 1 and nested folders get 2, 3 and 4. The parent
        // link of nested folders is not carried over.
        var no = 0;
        foreach (var root in rows.Where(row => row.IsFolder && row.ParentId is null)
                     .OrderBy(row => row.SortOrder))
        {
            folderList.Add(new FolderRow(folderIds[root.Id], root.Name, no++,
                root.IsExpanded));
        }
        foreach (var folder in rows.Where(row => row.IsFolder && row.ParentId is not null)
                     .OrderBy(row => row.SortOrder))
            folderList.Add(new FolderRow(folderIds[folder.Id], folder.Name, no++, folder.IsExpanded));
        // Servers are grouped by their mapped folder id. A server whose parent is missing or is
        // not a known folder lands in the null group.
        foreach (var group in rows.Where(row => !row.IsFolder).GroupBy(row => FolderOf(row, folderIds)))
        {
            // child restarts at 0 in each group and only rises for rows that are imported, so
            // skipped rows leave no gaps in the numbering.
            var child = 0;
            foreach (var row in group.OrderBy(row => row.SortOrder))
            {
                // When Host is blank, the trimmed name is used as the address; for example, name "
                // srv01 " with no host becomes host "srv01".
                var host = string.IsNullOrWhiteSpace(row.Host) ? row.Name.Trim() : row.Host.Trim();
                if (host.Length == 0)
                    continue; // Adresi olmayan kaydı içe aktarmayız.
                // A port of zero or less falls back to 3389. Every imported server gets the Rdp
                // protocol, and the last two fields are null.
                serverList.Add(new ServerRow(row.Id, group.Key, child++,
                    row.Name, host, row.Port > 0 ? row.Port : 3389,
                    row.DesktopWidth, row.DesktopHeight, row.ColorDepth,
                    row.State, row.DefaultUserId, ConnectionProtocol.Rdp, null, null));
            }
        }
        new FolderRepository(folders).ReplaceAll(folderList);
        new NodeRepository(nodes).ReplaceAll(serverList);
        // The marker is written only after both stores are filled. If ReplaceAll throws, the
        // marker stays unset and the legacy table stays, so the next Run copies again.
        SetSetting(connection, DoneKey, "done");
        DropLegacy(connection);
    }

    /// <summary>nodes_legacy tablosundaki eski kataloğu yeni tablolara aktarır.</summary>
    public static void ImportLegacy(SqliteConnection connection)
    {
        // Unlike Run, nothing is dropped and no marker is set here; rows come from nodes_legacy
        // and are inserted through the given connection.
        var rows = ReadLegacy(connection, "nodes_legacy");
        var used = new HashSet<string>(StringComparer.Ordinal);
        var folderIds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows.Where(row => row.IsFolder))
        {
            var id = FolderIds.IsValid(row.Id) && used.Add(row.Id) ? row.Id : FolderIds.New(used);
            folderIds[row.Id] = id;
        }
        // One command with typed parameters is reused for every folder; only the parameter values
        // change before each ExecuteNonQuery.
        using var folderCommand = connection.CreateCommand();
        folderCommand.CommandText = """
            INSERT INTO folders (id, name, sort_order, is_expanded)
            VALUES ($id, $name, $sort, $expanded);
            """;
        folderCommand.Parameters.Add("$id", SqliteType.Text);
        folderCommand.Parameters.Add("$name", SqliteType.Text);
        folderCommand.Parameters.Add("$sort", SqliteType.Integer);
        folderCommand.Parameters.Add("$expanded", SqliteType.Integer);
        var no = 0;
        // Roots ordered by sort_order come first, then nested folders, with one counter across
        // both, matching the numbering in Run.
        foreach (var folder in rows.Where(row => row.IsFolder && row.ParentId is null)
                     .OrderBy(row => row.SortOrder)
                     .Concat(rows.Where(row => row.IsFolder && row.ParentId is not null)
                         .OrderBy(row => row.SortOrder)))
        {
            folderCommand.Parameters["$id"].Value = folderIds[folder.Id];
            folderCommand.Parameters["$name"].Value = folder.Name;
            folderCommand.Parameters["$sort"].Value = no++;
            folderCommand.Parameters["$expanded"].Value = folder.IsExpanded ? 1 : 0;
            folderCommand.ExecuteNonQuery();
        }
        using var serverCommand = connection.CreateCommand();
        serverCommand.CommandText = """
            INSERT INTO nodes (
                id, folder_number, sort_order, name, host, port,
                desktop_width, desktop_height, color_depth, state, default_user_id)
            VALUES (
                $id, $folder, $sort, $name, $host, $port,
                $width, $height, $depth, $state, $user);
            """;
        serverCommand.Parameters.Add("$id", SqliteType.Text);
        serverCommand.Parameters.Add("$folder", SqliteType.Text);
        serverCommand.Parameters.Add("$sort", SqliteType.Integer);
        serverCommand.Parameters.Add("$name", SqliteType.Text);
        serverCommand.Parameters.Add("$host", SqliteType.Text);
        serverCommand.Parameters.Add("$port", SqliteType.Integer);
        serverCommand.Parameters.Add("$width", SqliteType.Integer);
        serverCommand.Parameters.Add("$height", SqliteType.Integer);
        serverCommand.Parameters.Add("$depth", SqliteType.Integer);
        serverCommand.Parameters.Add("$state", SqliteType.Text);
        serverCommand.Parameters.Add("$user", SqliteType.Text);
        foreach (var group in rows.Where(row => !row.IsFolder).GroupBy(row => FolderOf(row, folderIds)))
        {
            var child = 0;
            foreach (var row in group.OrderBy(row => row.SortOrder))
            {
                var host = string.IsNullOrWhiteSpace(row.Host) ? row.Name.Trim() : row.Host.Trim();
                if (host.Length == 0)
                    continue;
                serverCommand.Parameters["$id"].Value = row.Id;
                // Servers outside any known folder are written with a NULL folder_number.
                serverCommand.Parameters["$folder"].Value = group.Key ?? (object)DBNull.Value;
                serverCommand.Parameters["$sort"].Value = child++;
                serverCommand.Parameters["$name"].Value = row.Name;
                serverCommand.Parameters["$host"].Value = host;
                serverCommand.Parameters["$port"].Value = row.Port > 0 ? row.Port : 3389;
                serverCommand.Parameters["$width"].Value = row.DesktopWidth;
                serverCommand.Parameters["$height"].Value = row.DesktopHeight;
                serverCommand.Parameters["$depth"].Value = row.ColorDepth;
                // The state enum is stored by its name.
                serverCommand.Parameters["$state"].Value = row.State.ToString();
                serverCommand.Parameters["$user"].Value = row.DefaultUserId ?? (object)DBNull.Value;
                serverCommand.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Returns the new id of the row's parent folder, or null when the row has no parent or its
    /// parent id is not among the mapped folders.
    /// </summary>
    private static string? FolderOf(LegacyRow row, Dictionary<string, string> folderIds)
    {
        return row.ParentId is not null && folderIds.TryGetValue(row.ParentId, out var folder)
            ? folder
            : null;
    }

    private static List<LegacyRow> ReadLegacy(SqliteConnection connection,
        string table = "nodes")
    {
        using var command = connection.CreateCommand();
        // The table name is joined into the SQL text, and both callers pass a fixed name. Column
        // positions here must match the ordinals read below and the field order of LegacyRow.
        command.CommandText = "SELECT id, parent_id, sort_order, name, is_folder, is_expanded,\n" +
            "       host, port, desktop_width, desktop_height, color_depth, state, default_user_id\n" +
            "FROM " + table + "\nORDER BY sort_order;";
        var list = new List<LegacyRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A state text that does not parse as ConnectionState becomes the enum's default
            // value.
            list.Add(new LegacyRow(
                reader.GetString(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                reader.GetInt32(2),
                reader.GetString(3),
                reader.GetInt32(4) != 0,
                reader.GetInt32(5) != 0,
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.GetInt32(7),
                reader.GetInt32(8),
                reader.GetInt32(9),
                reader.GetInt32(10),
                Enum.TryParse<ConnectionState>(reader.GetString(11), out var state) ? state : default,
                reader.IsDBNull(12) ? null : reader.GetString(12)));
        }
        return list;
    }

    /// <summary>
    /// Drops the old table, sets the done marker and sets the schema version to 3. Later Run calls
    /// then find no nodes table and return early.
    /// </summary>
    private static void DropLegacy(SqliteConnection connection)
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "DROP TABLE IF EXISTS nodes;";
            command.ExecuteNonQuery();
        }
        SetSetting(connection, DoneKey, "done");
        DbMigrations.SetUserVersion(connection, 3);
    }

    /// <summary>
    /// Returns the stored value for the key, or null when there is no such row or the value is not
    /// a string.
    /// </summary>
    private static string? Setting(SqliteConnection connection, string key)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key = $key;";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Inserts the key, or overwrites its value when the key already exists, so calling it again
    /// with the same key is not an error.
    /// </summary>
    private static void SetSetting(SqliteConnection connection, string key, string value)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO settings (key, value) VALUES ($key, $value)\n" +
            "ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// One row of the legacy table; its field order follows the SELECT in ReadLegacy.
    /// </summary>
    private sealed record LegacyRow(
        string Id, string? ParentId, int SortOrder, string Name,
        bool IsFolder, bool IsExpanded, string? Host, int Port,
        int DesktopWidth, int DesktopHeight, int ColorDepth,
        ConnectionState State, string? DefaultUserId);
}
