/*
 * Centralizes file-system locations: install paths under the executable's base directory and
 * per-user data under an rdpman folder in Documents. Every path is computed once, when the type
 * initializes. AdoptLegacyCatalog seeds the user folder with the database and key from an older
 * per-user location, without overwriting files that are already there.
 */
using System.IO;

namespace RdpMAN.Services;

public static class AppPaths
{
    /// <summary>
    /// Trailing slashes are trimmed, so a base directory that ends in a separator yields the same
    /// Root as one that does not.
    /// </summary>
    public static string Root { get; } = AppContext.BaseDirectory.TrimEnd(
        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    public static string UserRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "rdpman");

    public static string Logs { get; } = Path.Combine(UserRoot, "logs");
    public static string LogLevelFile { get; } = Path.Combine(UserRoot, "log.level");
    public static string Database { get; } = Path.Combine(UserRoot, "rdpman.db");
    public static string DatabaseKey { get; } = Path.Combine(UserRoot, "db.key");

    public static string InstallDatabase { get; } = Path.Combine(Root, "rdpman.db");
    public static string InstallDatabaseKey { get; } = Path.Combine(Root, "db.key");
    public static string FoldersDatabase { get; } = Path.Combine(UserRoot, "folders.db");
    public static string NodesDatabase { get; } = Path.Combine(UserRoot, "nodes.db");
    public static string LegacyConnections { get; } = Path.Combine(UserRoot, "connections.json");
    public static string LegacySettings { get; } = Path.Combine(UserRoot, "settings.json");
    public static readonly string[] UserFiles = { "rdpman.db", "folders.db", "nodes.db", "connections.json", "settings.json" };
    public static string PriorProfileRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rallaza RdpMAN");

    public static void AdoptLegacyCatalog()
    {
        // The folder must exist before copies land in it; CreateDirectory does nothing when it
        // already exists.
        Directory.CreateDirectory(UserRoot);
        string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RdpMAN");
        CopyIfMissing(Path.Combine(old, "rdpman.db"), Database);
        CopyIfMissing(Path.Combine(old, "db.key"), DatabaseKey);
    }

    public static void CopyIfMissing(string source, string destination)
    {
        // An existing destination or a missing source makes this a no-op, so repeated calls change
        // nothing after the first copy.
        if (File.Exists(destination) || !File.Exists(source)) return;
        string? directory = Path.GetDirectoryName(destination);
        // GetDirectoryName can return null or empty for a bare file name, and then no folder is
        // created.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.Copy(source, destination);
    }
}
