/*
 * Keeps the connection tree as flat rows in the SQLite nodes table, going through AppDatabase.
 * Each method opens its own connection and disposes it on return, so no state is held between
 * calls. Load returns every row sorted by sort_order and turns NULL columns into defaults.
 * ReplaceAll deletes all rows and inserts the given list again inside one transaction, while
 * MarkOffline and Count each run a single statement. There is no single-row update here, so
 * changing one node means passing the full list back to ReplaceAll.
 */
namespace RdpMAN.Database;

using System.Collections.Generic;
using RdpMAN.Models;

// One computer or folder row. Protocol and SshVersion are the per-host connection
// settings; VncPasswordId names the VNC password a host uses (null when it has none).
public sealed record ServerRow(
    string   Id,
    string?  FolderNumber,
    int      SortOrder,
    string   Name,
    string   Host,
    int      Port,
    int      DesktopWidth,
    int      DesktopHeight,
    int      ColorDepth,
    ConnectionState State,
    string?  DefaultUserId,
    string   Protocol,
    int?     SshVersion,
    string?  VncPasswordId,
    int      ConnectCount = 0,
    bool     OrderLocked = false);

// Reads and replaces the whole saved tree. Replacing all rows inside one
// transaction keeps each write atomic.
public sealed class NodeRepository
{
    /// <summary>
    /// This is where connections come from; each method opens one and disposes it through `using`.
    /// </summary>
    private readonly AppDatabase _database;

    public NodeRepository(AppDatabase database) => _database = database;

    /// <summary>
    /// Columns are read by position, so the SELECT list must stay in step with indexes 0 to 15
    /// below. Rows are ordered only by sort_order, and SQL gives rows with equal values no set
    /// order.
    /// </summary>
    public List<ServerRow> Load()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT id, folder_number, sort_order, name, host, port,
                   desktop_width, desktop_height, color_depth, state, default_user_id,
                   protocol, ssh_version, vnc_password_id, connect_count, order_locked
            FROM nodes
            ORDER BY sort_order;
            """;

        var results = new List<ServerRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A state string that doesn't parse becomes default(ConnectionState), the enum's zero
            // value. A NULL protocol becomes ConnectionProtocol.Rdp and a NULL connect_count
            // becomes 0. An order_locked of NULL or 0 reads as false, and any other integer reads
            // as true.
            results.Add(new ServerRow(
                Id: reader.GetString(0),
                FolderNumber: reader.IsDBNull(1) ? null : reader.GetString(1),
                SortOrder: reader.GetInt32(2),
                Name: reader.GetString(3),
                Host: reader.GetString(4),
                Port: reader.GetInt32(5),
                DesktopWidth: reader.GetInt32(6),
                DesktopHeight: reader.GetInt32(7),
                ColorDepth: reader.GetInt32(8),
                State: System.Enum.TryParse<ConnectionState>(reader.GetString(9), out var state)
                    ? state
                    : default,
                DefaultUserId: reader.IsDBNull(10) ? null : reader.GetString(10),
                Protocol: reader.IsDBNull(11) ? ConnectionProtocol.Rdp : reader.GetString(11),
                SshVersion: reader.IsDBNull(12) ? null : reader.GetInt32(12),
                VncPasswordId: reader.IsDBNull(13) ? null : reader.GetString(13),
                ConnectCount: reader.IsDBNull(14) ? 0 : reader.GetInt32(14),
                OrderLocked: !reader.IsDBNull(15) && reader.GetInt32(15) != 0));
        }
        // An empty table gives an empty list, not null.
        return results;
    }

    // Resets every node that is not marked Offline back to Offline.
    public void MarkOffline()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Rows whose state is NULL are left unchanged, because `<>` compared with NULL is never
        // true in SQL.
        command.CommandText = "UPDATE nodes SET state = 'Offline' WHERE state <> 'Offline';";
        command.ExecuteNonQuery();
    }

    // Cheap row count.
    public int Count()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM nodes;";
        // COUNT comes back as a boxed integer, and Convert.ToInt32 narrows it to int.
        return System.Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// The DELETE and every INSERT run in one transaction. If any statement throws, Commit is never
    /// reached, and disposing the transaction rolls it back, so the previous rows remain. An empty
    /// list leaves the table empty once committed.
    /// </summary>
    public void ReplaceAll(IReadOnlyList<ServerRow> servers)
    {
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();

        using (var clear = connection.CreateCommand())
        {
            // Each command has to be attached to the transaction explicitly; Microsoft.Data.Sqlite
            // rejects a command without one while the connection has an open transaction.
            clear.Transaction = transaction;
            clear.CommandText = "DELETE FROM nodes;";
            clear.ExecuteNonQuery();
        }

        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText =
            """
            INSERT INTO nodes (
                id, folder_number, sort_order, name, host, port,
                desktop_width, desktop_height, color_depth, state, default_user_id,
                protocol, ssh_version, vnc_password_id, connect_count, order_locked)
            VALUES (
                $id, $folder, $sort, $name, $host, $port,
                $width, $height, $depth, $state, $defaultUser,
                $protocol, $sshVersion, $vncPassword, $connects, $locked);
            """;
        // A single insert command is reused for every row. Its parameters and their SQLite types
        // are declared once here, and the loop only assigns values.
        insert.Parameters.Add("$id", Microsoft.Data.Sqlite.SqliteType.Text);
        insert.Parameters.Add("$folder", Microsoft.Data.Sqlite.SqliteType.Text);
        insert.Parameters.Add("$sort", Microsoft.Data.Sqlite.SqliteType.Integer);
        insert.Parameters.Add("$name", Microsoft.Data.Sqlite.SqliteType.Text);
        insert.Parameters.Add("$host", Microsoft.Data.Sqlite.SqliteType.Text);
        insert.Parameters.Add("$port", Microsoft.Data.Sqlite.SqliteType.Integer);
        insert.Parameters.Add("$width", Microsoft.Data.Sqlite.SqliteType.Integer);
        insert.Parameters.Add("$height", Microsoft.Data.Sqlite.SqliteType.Integer);
        insert.Parameters.Add("$depth", Microsoft.Data.Sqlite.SqliteType.Integer);
        insert.Parameters.Add("$state", Microsoft.Data.Sqlite.SqliteType.Text);
        insert.Parameters.Add("$defaultUser", Microsoft.Data.Sqlite.SqliteType.Text);
        insert.Parameters.Add("$protocol", Microsoft.Data.Sqlite.SqliteType.Text);
        insert.Parameters.Add("$sshVersion", Microsoft.Data.Sqlite.SqliteType.Integer);
        insert.Parameters.Add("$vncPassword", Microsoft.Data.Sqlite.SqliteType.Text);
        insert.Parameters.Add("$connects", Microsoft.Data.Sqlite.SqliteType.Integer);
        insert.Parameters.Add("$locked", Microsoft.Data.Sqlite.SqliteType.Integer);

        foreach (var server in servers)
        {
            insert.Parameters["$id"].Value = server.Id;
            // A null is written as DBNull.Value so the column holds SQL NULL, which Load reads
            // back as null.
            insert.Parameters["$folder"].Value = (object?)server.FolderNumber ?? System.DBNull.Value;
            insert.Parameters["$sort"].Value = server.SortOrder;
            insert.Parameters["$name"].Value = server.Name;
            insert.Parameters["$host"].Value = server.Host;
            insert.Parameters["$port"].Value = server.Port;
            insert.Parameters["$width"].Value = server.DesktopWidth;
            insert.Parameters["$height"].Value = server.DesktopHeight;
            insert.Parameters["$depth"].Value = server.ColorDepth;
            // State is saved as the enum's name. That is the text Load parses and the text
            // MarkOffline compares against 'Offline'.
            insert.Parameters["$state"].Value = server.State.ToString();
            insert.Parameters["$defaultUser"].Value = (object?)server.DefaultUserId ?? System.DBNull.Value;
            // Protocol goes through Normalize before it is saved, so the stored text can differ
            // from server.Protocol.
            insert.Parameters["$protocol"].Value = ConnectionProtocol.Normalize(server.Protocol);
            insert.Parameters["$sshVersion"].Value = (object?)server.SshVersion ?? System.DBNull.Value;
            insert.Parameters["$vncPassword"].Value = (object?)server.VncPasswordId ?? System.DBNull.Value;
            insert.Parameters["$connects"].Value = server.ConnectCount;
            // The bool is stored as 1 or 0, and Load treats any non-zero value as true.
            insert.Parameters["$locked"].Value = server.OrderLocked ? 1 : 0;
            insert.ExecuteNonQuery();
        }

        // Other connections see none of the changes until this commit.
        transaction.Commit();
    }
}
