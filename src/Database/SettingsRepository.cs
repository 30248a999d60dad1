/*
 * Stores string values by key in the settings table and adds a typed theme accessor built on
 * GetValue and SetValue. Each call opens and disposes its own connection.
 */
namespace RdpMAN.Database;

using System;
using RdpMAN.Models;

// Small key-value store for app-wide settings that don't fit the node tree —
// currently just the color theme.
public sealed class SettingsRepository
{
    private const string ThemeKey = "theme";

    private readonly AppDatabase _database;

    public SettingsRepository(AppDatabase database) => _database = database;

    public string? GetValue(string key)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM settings WHERE key = $key LIMIT 1;";
        command.Parameters.AddWithValue("$key", key);
        // A missing key, or a value that is not text, gives null through `as string`.
        return command.ExecuteScalar() as string;
    }

    public void SetValue(string key, string value)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // This is an upsert: a new key is inserted, and an existing key has its value overwritten.
        command.CommandText =
            """
            INSERT INTO settings (key, value) VALUES ($key, $value)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// If nothing is stored, or the stored text doesn't parse as an AppTheme, the result is null.
    /// </summary>
    public AppTheme? GetTheme() =>
        Enum.TryParse<AppTheme>(GetValue(ThemeKey), out var theme) ? theme : null;

    public void SetTheme(AppTheme theme) => SetValue(ThemeKey, theme.ToString());
}
