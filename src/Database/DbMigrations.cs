using System;
using System.IO;
using Microsoft.Data.Sqlite;
using RdpMAN.Services;

namespace RdpMAN.Database;

public static class DbMigrations
{
   /// <summary>
   /// Version stamped once the catalog exists; ApplyApp writes it on a fresh database and raises
   /// any lower version to it at the end.
   /// </summary>
   private const int CatalogSchemaVersion = 4;

   /// <summary>
   /// The version branches run before EnsureCatalog, so an old nodes table with is_folder gets
   /// default_user_id before EnsureCatalog renames it to nodes_legacy.
   /// </summary>
   public static void ApplyApp(SqliteConnection connection)
   {
      int version = UserVersion(connection);

      // Version 0 is a fresh database: it gets settings and users and is stamped 4 directly, which
      // skips the version-2 branch; EnsureCatalog still runs afterwards to build the catalog
      // tables.
      if (version < 1)
      {
         Execute(connection,
            "CREATE TABLE settings (\n" +
            "    key TEXT PRIMARY KEY,\n" +
            "    value TEXT NOT NULL\n" +
            ");\n" +
            "\n" +
            "CREATE TABLE users (\n" +
            "    id TEXT PRIMARY KEY,\n" +
            "    username TEXT NOT NULL,\n" +
            "    domain TEXT NOT NULL DEFAULT '',\n" +
            "    password_protected TEXT NOT NULL,\n" +
            "    sort_order INTEGER NOT NULL\n" +
            ");");
         SetUserVersion(connection, CatalogSchemaVersion);
      }
      else if (version < 2 &&
          TableExists(connection, "nodes") &&
          HasColumn(connection, "nodes", "is_folder"))
      {
         // Reached only for a version-1 database whose nodes table still has is_folder; stamping 2
         // keeps this branch from running again.
         Execute(connection,
            "ALTER TABLE nodes ADD COLUMN default_user_id TEXT NULL;\n" +
            "\n" +
            "CREATE TABLE IF NOT EXISTS users (\n" +
            "    id TEXT PRIMARY KEY,\n" +
            "    username TEXT NOT NULL,\n" +
            "    domain TEXT NOT NULL DEFAULT '',\n" +
            "    password_protected TEXT NOT NULL,\n" +
            "    sort_order INTEGER NOT NULL\n" +
            ");");
         SetUserVersion(connection, 2);
      }

      // Runs on every call whatever the version, because each step inside checks before changing
      // anything.
      EnsureCatalog(connection);

      // Example: a database left at 2 by the branch above is raised to 4; one already at 4 or
      // higher is left alone.
      if (UserVersion(connection) < CatalogSchemaVersion)
      {
         SetUserVersion(connection, CatalogSchemaVersion);
      }
   }

   /// <summary>
   /// Returns at once for any version of 1 or more, so on an existing database this adds no
   /// columns; that happens only through EnsureCatalog.
   /// </summary>
   public static void ApplyFolders(SqliteConnection connection)
   {
      if (UserVersion(connection) >= 1)
      {
         return;
      }

      Execute(connection,
         "CREATE TABLE folders (\n" +
         "    id TEXT PRIMARY KEY,\n" +
         "    name TEXT NOT NULL,\n" +
         "    sort_order INTEGER NOT NULL,\n" +
         "    is_expanded INTEGER NOT NULL\n" +
         ");");
      SetUserVersion(connection, 1);
   }

   /// <summary>
   /// Same pattern as ApplyFolders, plus an index on (folder_number, sort_order) for per-folder
   /// ordered reads.
   /// </summary>
   public static void ApplyNodes(SqliteConnection connection)
   {
      if (UserVersion(connection) >= 1)
      {
         return;
      }

      Execute(connection,
         "CREATE TABLE nodes (\n" +
         "    id TEXT PRIMARY KEY,\n" +
         "    folder_number TEXT NULL,\n" +
         "    sort_order INTEGER NOT NULL,\n" +
         "    name TEXT NOT NULL,\n" +
         "    host TEXT NOT NULL,\n" +
         "    port INTEGER NOT NULL DEFAULT 3389,\n" +
         "    desktop_width INTEGER NOT NULL DEFAULT 1920,\n" +
         "    desktop_height INTEGER NOT NULL DEFAULT 1080,\n" +
         "    color_depth INTEGER NOT NULL DEFAULT 16,\n" +
         "    state TEXT NOT NULL DEFAULT 'Offline',\n" +
         "    default_user_id TEXT NULL,\n" +
         "    protocol TEXT NOT NULL DEFAULT 'rdp',\n" +
         "    ssh_version INTEGER NULL\n" +
         ");\n" +
         "\n" +
         "CREATE INDEX ix_nodes_folder ON nodes(folder_number, sort_order);");
      SetUserVersion(connection, 1);
   }

   private static void EnsureCatalog(SqliteConnection connection)
   {
      // The combined table is renamed so the new nodes table can be created under the same name;
      // its rows are imported and the copy dropped further down.
      if (TableExists(connection, "nodes") &&
          HasColumn(connection, "nodes", "is_folder"))
      {
         Execute(connection, "ALTER TABLE nodes RENAME TO nodes_legacy;");
      }

      // IF NOT EXISTS leaves existing tables untouched, including an older column set, which the
      // checks below then extend one column at a time.
      Execute(connection,
         "CREATE TABLE IF NOT EXISTS folders (\n" +
         "    id TEXT PRIMARY KEY,\n" +
         "    name TEXT NOT NULL,\n" +
         "    sort_order INTEGER NOT NULL,\n" +
         "    is_expanded INTEGER NOT NULL\n" +
         ");\n" +
         "\n" +
         "CREATE TABLE IF NOT EXISTS nodes (\n" +
         "    id TEXT PRIMARY KEY,\n" +
         "    folder_number TEXT NULL,\n" +
         "    sort_order INTEGER NOT NULL,\n" +
         "    name TEXT NOT NULL,\n" +
         "    host TEXT NOT NULL,\n" +
         "    port INTEGER NOT NULL DEFAULT 3389,\n" +
         "    desktop_width INTEGER NOT NULL DEFAULT 1920,\n" +
         "    desktop_height INTEGER NOT NULL DEFAULT 1080,\n" +
         "    color_depth INTEGER NOT NULL DEFAULT 16,\n" +
         "    state TEXT NOT NULL DEFAULT 'Offline',\n" +
         "    default_user_id TEXT NULL,\n" +
         "    protocol TEXT NOT NULL DEFAULT 'rdp',\n" +
         "    ssh_version INTEGER NULL\n" +
         ");\n" +
         "\n" +
         "CREATE INDEX IF NOT EXISTS ix_nodes_folder ON nodes(folder_number, sort_order);");

      // Each column is added only when missing, so running this again changes nothing.
      if (TableExists(connection, "folders") && !HasColumn(connection, "folders", "parent_id"))
      {
         Execute(connection, "ALTER TABLE folders ADD COLUMN parent_id TEXT NULL;");
      }

      if (TableExists(connection, "folders") && !HasColumn(connection, "folders", "default_user_id"))
      {
         Execute(connection, "ALTER TABLE folders ADD COLUMN default_user_id TEXT NULL;");
      }

      if (TableExists(connection, "folders") && !HasColumn(connection, "folders", "color"))
      {
         Execute(connection, "ALTER TABLE folders ADD COLUMN color TEXT NULL;");
      }

      if (TableExists(connection, "folders") && !HasColumn(connection, "folders", "vnc_password_id"))
      {
         Execute(connection, "ALTER TABLE folders ADD COLUMN vnc_password_id TEXT NULL;");
      }

      if (TableExists(connection, "nodes") && !HasColumn(connection, "nodes", "protocol"))
      {
         Execute(connection, "ALTER TABLE nodes ADD COLUMN protocol TEXT NOT NULL DEFAULT 'rdp';");
      }

      if (TableExists(connection, "nodes") && !HasColumn(connection, "nodes", "ssh_version"))
      {
         Execute(connection, "ALTER TABLE nodes ADD COLUMN ssh_version INTEGER NULL;");
      }

      if (TableExists(connection, "nodes") && !HasColumn(connection, "nodes", "vnc_password_id"))
      {
         Execute(connection, "ALTER TABLE nodes ADD COLUMN vnc_password_id TEXT NULL;");
      }

      // SQLite refuses to add a NOT NULL column without a non-null default, so these carry DEFAULT
      // 0 and existing rows read 0.
      if (TableExists(connection, "nodes") && !HasColumn(connection, "nodes", "connect_count"))
      {
         Execute(connection, "ALTER TABLE nodes ADD COLUMN connect_count INTEGER NOT NULL DEFAULT 0;");
      }

      if (TableExists(connection, "nodes") && !HasColumn(connection, "nodes", "order_locked"))
      {
         Execute(connection, "ALTER TABLE nodes ADD COLUMN order_locked INTEGER NOT NULL DEFAULT 0;");
      }

      // Skipped when the users table does not exist; existing users rows read kind as 'rdp'.
      if (TableExists(connection, "users") && !HasColumn(connection, "users", "kind"))
      {
         Execute(connection, "ALTER TABLE users ADD COLUMN kind TEXT NOT NULL DEFAULT 'rdp';");
      }

      Execute(connection,
         "CREATE TABLE IF NOT EXISTS vnc_passwords (\n" +
         "    id TEXT PRIMARY KEY,\n" +
         "    name TEXT NOT NULL,\n" +
         "    VNCPass TEXT NOT NULL,\n" +
         "    sort_order INTEGER NOT NULL\n" +
         ");");

      // Runs after the new tables and columns exist so the import has its targets; dropping the
      // legacy table afterwards makes it happen once.
      if (TableExists(connection, "nodes_legacy"))
      {
         CatalogSplit.ImportLegacy(connection);
         Execute(connection, "DROP TABLE nodes_legacy;");
      }

      // Import any side-file stores that still exist and remove them.
      ImportSideFile(connection, AppPaths.FoldersDatabase,
         "folders", "id, name, sort_order, is_expanded");
      // The node import copies only these eleven columns, so protocol, connect_count, order_locked
      // and the rest take their defaults or NULL; the folder import likewise fills only four
      // columns.
      ImportSideFile(connection, AppPaths.NodesDatabase,
         "nodes", "id, folder_number, sort_order, name, host, port, " +
         "desktop_width, desktop_height, color_depth, state, default_user_id");
   }

   /// <summary>
   /// Copies one table from a separate database file into the same-named main table, then deletes
   /// that file.
   /// </summary>
   private static void ImportSideFile(SqliteConnection connection, string path, string table, string columns)
   {
      if (!File.Exists(path))
      {
         return;
      }

      // Import only into an empty catalog table, so re-running is a no-op.
      if (Count(connection, table) == 0)
      {
         // The path is bound as a parameter; the attached schema is named src, which
         // SideTableExists and the INSERT below both use.
         using (SqliteCommand attach = connection.CreateCommand())
         {
            attach.CommandText = "ATTACH DATABASE $path AS src;";
            attach.Parameters.AddWithValue("$path", path);
            attach.ExecuteNonQuery();
         }

         // The finally detaches src even when the copy throws, so a later ATTACH under the same
         // name does not fail.
         try
         {
            // A side file without the table copies nothing but is still deleted below.
            if (SideTableExists(connection, table))
            {
               Execute(connection, $"INSERT INTO main.{table} ({columns})\nSELECT {columns} FROM src.{table};");
            }
         }
         finally
         {
            Execute(connection, "DETACH DATABASE src;");
         }
      }

      // Deletion happens whether or not anything was copied: if folders already holds rows, the
      // side file is removed without import. An IOException leaves the file for the next run,
      // which skips the copy because the table is no longer empty and retries the delete.
      try
      {
         File.Delete(path);
      }
      catch (IOException)
      {
      }
   }

   /// <summary>
   /// Looks in src.sqlite_master, so it only works while the side file is attached.
   /// </summary>
   private static bool SideTableExists(SqliteConnection connection, string table)
   {
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText = "SELECT 1 FROM src.sqlite_master WHERE type = 'table' AND name = $name;";
      command.Parameters.AddWithValue("$name", table);
      return command.ExecuteScalar() is not null;
   }

   /// <summary>
   /// The table name is concatenated into the statement text; only callers in this class pass
   /// names.
   /// </summary>
   private static int Count(SqliteConnection connection, string table)
   {
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText = "SELECT COUNT(*) FROM " + table + ";";
      return Convert.ToInt32(command.ExecuteScalar());
   }

   private static bool HasColumn(SqliteConnection connection, string table, string column)
   {
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText = "SELECT 1 FROM pragma_table_info('" + table + "') WHERE name = $name;";
      command.Parameters.AddWithValue("$name", column);
      return command.ExecuteScalar() is not null;
   }

   public static bool TableExists(SqliteConnection connection, string name)
   {
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name;";
      command.Parameters.AddWithValue("$name", name);
      return command.ExecuteScalar() is not null;
   }

   /// <summary>
   /// user_version is an integer kept in the database header, 0 on a new file.
   /// </summary>
   public static int UserVersion(SqliteConnection connection)
   {
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText = "PRAGMA user_version;";
      return Convert.ToInt32(command.ExecuteScalar());
   }

   public static void SetUserVersion(SqliteConnection connection, int version)
   {
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText = $"PRAGMA user_version = {version};";
      command.ExecuteNonQuery();
   }

   /// <summary>
   /// Microsoft.Data.Sqlite runs every statement in the text, so the multi-statement scripts above
   /// execute in full.
   /// </summary>
   private static void Execute(SqliteConnection connection, string sql)
   {
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText = sql;
      command.ExecuteNonQuery();
   }
}
