/*
 * Reads and writes saved accounts in the users table, opening one connection per call. The
 * protected password travels beside the UserAccount rather than inside it: List returns it as the
 * second item of each pair, and Insert and Update take it as a separate argument. New accounts go
 * after the current highest sort_order, and List returns them in that order.
 */
namespace RdpMAN.Database;

using System.Collections.Generic;
using RdpMAN.Models;

// Saved user accounts. Passwords are stored in their protected form —
// this repository never sees plaintext.
public sealed class UserRepository
{
    private readonly AppDatabase _database;

    public UserRepository(AppDatabase database) => _database = database;

    public IReadOnlyList<(UserAccount Account, string PasswordProtected)> List()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT id, username, domain, password_protected, kind
            FROM users
            ORDER BY sort_order, username;
            """;

        // Accounts with the same sort_order are then ordered by username.
        var results = new List<(UserAccount, string)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var account = new UserAccount
            {
                Id = reader.GetString(0),
                Username = reader.GetString(1),
                Domain = reader.IsDBNull(2) ? "" : reader.GetString(2),
                Kind = reader.IsDBNull(4) || reader.GetString(4).Length == 0
                    ? ConnectionProtocol.Rdp
                    : reader.GetString(4),
            };
            // Column 3 is read with GetString, so a NULL password_protected would throw here.
            results.Add((account, reader.GetString(3)));
        }
        return results;
    }

    public void Insert(UserAccount account, string passwordProtected)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // The subquery picks the next sort_order. With existing values 0, 1 and 4 the new row gets
        // 5. On an empty table MAX is NULL, COALESCE turns it into -1, and the first row gets 0.
        command.CommandText =
            """
            INSERT INTO users (id, username, domain, password_protected, sort_order, kind)
            VALUES ($id, $username, $domain, $secret, (
                SELECT COALESCE(MAX(sort_order), -1) + 1 FROM users), $kind);
            """;
        command.Parameters.AddWithValue("$id", account.Id);
        command.Parameters.AddWithValue("$username", account.Username);
        command.Parameters.AddWithValue("$domain", account.Domain);
        command.Parameters.AddWithValue("$kind", account.Kind);
        command.Parameters.AddWithValue("$secret", passwordProtected);
        command.ExecuteNonQuery();
    }

    // passwordProtected == null keeps the existing stored password untouched.
    public void Update(UserAccount account, string? passwordProtected)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Two SQL texts are used so that $secret is only bound when the password column is
        // actually being set.
        command.CommandText = passwordProtected == null
            ? """
              UPDATE users
              SET username = $username, domain = $domain, kind = $kind
              WHERE id = $id;
              """
            : """
              UPDATE users
              SET username = $username, domain = $domain, kind = $kind, password_protected = $secret
              WHERE id = $id;
              """;
        // An id that matches no row updates nothing and raises no error.
        command.Parameters.AddWithValue("$id", account.Id);
        command.Parameters.AddWithValue("$username", account.Username);
        command.Parameters.AddWithValue("$domain", account.Domain);
        command.Parameters.AddWithValue("$kind", account.Kind);
        if (passwordProtected != null)
        {
            command.Parameters.AddWithValue("$secret", passwordProtected);
        }
        command.ExecuteNonQuery();
    }

    public void Delete(string id)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM users WHERE id = $id;";
        // Deleting an unknown id has no effect. The remaining sort_order values are not
        // renumbered, and Insert's MAX + 1 works across the gaps.
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }
}
