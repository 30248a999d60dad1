/*
 * Reads and rewrites the folders table, opening a fresh connection from AppDatabase for each call.
 * Load returns every row ordered by sort_order, turning the integer flag into a bool and NULL
 * columns into null. ReplaceAll swaps the whole table contents for a given list inside one
 * transaction. FolderRow is the shape both directions use, with four optional fields that default
 * to null.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace RdpMAN.Database;

public sealed class FolderRepository
{
   private readonly AppDatabase _database;

   public FolderRepository(AppDatabase database)
   {
      _database = database;
   }

   public List<FolderRow> Load()
   {
      using SqliteConnection connection = _database.Open();
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText =
         "SELECT id, name, sort_order, is_expanded, parent_id, default_user_id, color, vnc_password_id\n" +
         "FROM folders\n" +
         "ORDER BY sort_order;";

      List<FolderRow> rows = new List<FolderRow>();

      using SqliteDataReader reader = command.ExecuteReader();
      while (reader.Read())
      {
         // Ordinals follow the SELECT list; any nonzero is_expanded reads as true.
         rows.Add(new FolderRow(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetInt32(2),
            reader.GetInt32(3) != 0,
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.IsDBNull(7) ? null : reader.GetString(7)));
      }

      return rows;
   }

   public int Count()
   {
      using SqliteConnection connection = _database.Open();
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText = "SELECT COUNT(*) FROM folders;";
      return Convert.ToInt32(command.ExecuteScalar());
   }

   /// <summary>
   /// Deletes then inserts inside one transaction. An exception before Commit, such as a duplicate
   /// Id hitting the primary key, leaves the transaction uncommitted, and disposing it rolls back
   /// to the old rows. An empty list empties the table.
   /// </summary>
   public void ReplaceAll(IReadOnlyList<FolderRow> folders)
   {
      using SqliteConnection connection = _database.Open();
      using SqliteTransaction transaction = connection.BeginTransaction();

      using (SqliteCommand clear = connection.CreateCommand())
      {
         clear.Transaction = transaction;
         clear.CommandText = "DELETE FROM folders;";
         clear.ExecuteNonQuery();
      }

      using SqliteCommand insert = connection.CreateCommand();
      insert.Transaction = transaction;
      insert.CommandText =
         "INSERT INTO folders (id, name, sort_order, is_expanded, parent_id, default_user_id, color, vnc_password_id)\n" +
         "VALUES ($id, $name, $sort, $expanded, $parent, $user, $color, $vnc);";

      // Parameters are declared once with fixed types and only their values change per row.
      insert.Parameters.Add("$id", SqliteType.Text);
      insert.Parameters.Add("$name", SqliteType.Text);
      insert.Parameters.Add("$sort", SqliteType.Integer);
      insert.Parameters.Add("$expanded", SqliteType.Integer);
      insert.Parameters.Add("$parent", SqliteType.Text);
      insert.Parameters.Add("$user", SqliteType.Text);
      insert.Parameters.Add("$color", SqliteType.Text);
      insert.Parameters.Add("$vnc", SqliteType.Text);

      foreach (FolderRow folder in folders)
      {
         insert.Parameters["$id"].Value = folder.Id;
         insert.Parameters["$name"].Value = folder.Name;
         insert.Parameters["$sort"].Value = folder.SortOrder;
         insert.Parameters["$expanded"].Value = folder.IsExpanded ? 1 : 0;
         // A null optional field is bound as DBNull.Value so the column is stored as SQL NULL.
         insert.Parameters["$parent"].Value = (object?)folder.ParentId ?? DBNull.Value;
         insert.Parameters["$user"].Value = (object?)folder.DefaultUserId ?? DBNull.Value;
         insert.Parameters["$color"].Value = (object?)folder.Color ?? DBNull.Value;
         insert.Parameters["$vnc"].Value = (object?)folder.VncPasswordId ?? DBNull.Value;
         insert.ExecuteNonQuery();
      }

      transaction.Commit();
   }
}

/// <summary>
/// Parameter order matches the column order Load reads, so positional construction lines up.
/// </summary>
public sealed record FolderRow(
   string Id,
   string Name,
   int SortOrder,
   bool IsExpanded,
   string? ParentId = null,
   string? DefaultUserId = null,
   string? Color = null,
   string? VncPasswordId = null);
