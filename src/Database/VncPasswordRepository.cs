/*
 * Reads and appends rows of the vnc_passwords table, opening a new connection from AppDatabase on
 * each call and disposing it before returning. List returns id, name and secret as tuples in
 * display order, and Insert places each new row after all existing ones.
 */
using Microsoft.Data.Sqlite;
using RdpMAN.Models;
using RdpMAN.Services;

namespace RdpMAN.Database;

public sealed class VncPasswordRepository
{
    private readonly AppDatabase _database;

    public VncPasswordRepository(AppDatabase database)
    {
        _database = database;
    }

    public IReadOnlyList<(string Id, string Name, string Secret)> List()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT id, name, VNCPass
FROM vnc_passwords
ORDER BY sort_order, name;";

        var entries = new List<(string Id, string Name, string Secret)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Every column is read as a string, so a NULL in any of the three stops the read with
            // an exception instead of yielding an empty value.
            entries.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        }

        return entries;
    }

    public void Insert(string id, string name, string secret)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // The subquery sets sort_order to one past the current maximum. On an empty table MAX is
        // NULL and COALESCE turns it into -1, so the first row gets 0; with rows at 0 and 3, the
        // new row gets 4.
        command.CommandText = @"INSERT INTO vnc_passwords (id, name, VNCPass, sort_order)
VALUES ($id, $name, $secret, (
    SELECT COALESCE(MAX(sort_order), -1) + 1 FROM vnc_passwords));";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$secret", secret);
        command.ExecuteNonQuery();
    }
}
