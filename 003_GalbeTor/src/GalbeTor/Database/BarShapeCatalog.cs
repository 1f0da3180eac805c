/*
 * Stores bar shape recipes as JSON rows in the RuntimeShape table of a SQLite catalog file. Every
 * public method opens its own connection through OpenConnection, which first makes sure the
 * catalog schema exists. Read writes the built-in defaults from BarShapeLibrary into the table
 * before it returns the stored rows, so the defaults reach the table without a separate setup
 * call. Save upserts one validated recipe. Delete disables built-in shapes and removes user-made
 * ones, and RestoreDeleted applies the schema's restore statement.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using GalbeTor.Core.Detailing;

namespace GalbeTor.Database;

public sealed class BarShapeCatalog(string databasePath)
{
    /// <summary>
    /// Runs CatalogDatabase.Initialize on every open, so a missing file or table is created before
    /// any query. Then it applies UnitSchema.ForeignKeys to this connection, because SQLite keeps
    /// that setting per connection.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        new CatalogDatabase(databasePath).Initialize();
        var builder = new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(databasePath) };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var cascades = connection.CreateCommand();
        cascades.CommandText = UnitSchema.ForeignKeys;
        cascades.ExecuteNonQuery();
        return connection;
    }

    public IReadOnlyList<BarShapeRecipe> Read()
    {
        using var connection = OpenConnection();
        // All default inserts share one transaction, so they are committed together or not at all.
        using var transaction = connection.BeginTransaction();
        foreach (var recipe in BarShapeLibrary.Defaults)
        {
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = UnitSchema.InsertRuntimeShapeDefault;
            insert.Parameters.AddWithValue("$id", recipe.Id);
            // The whole recipe is stored as JSON, keyed by its Id.
            insert.Parameters.AddWithValue("$json", JsonSerializer.Serialize(recipe));
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
        using var command = connection.CreateCommand();
        // Ordering by Id keeps the returned list stable from one call to the next.
        command.CommandText = "SELECT Id, Json FROM RuntimeShape ORDER BY Id";
        using var reader = command.ExecuteReader();
        var recipes = new List<BarShapeRecipe>();
        while (reader.Read())
        {
            // A row whose JSON deserializes to null, fails Validate, or carries an Id different
            // from its key column throws, so one bad row makes the whole Read fail.
            var recipe = JsonSerializer.Deserialize<BarShapeRecipe>(reader.GetString(1))
                         ?? throw new ArgumentException("Kodinis formos apibrėžimas tuščias.");
            recipe.Validate();
            if (recipe.Id != reader.GetString(0))
            {
                throw new ArgumentException("Formos identifikatorius nesuderintas su apibrėžimu.");
            }

            recipes.Add(recipe);
        }

        return recipes;
    }

    public void Save(BarShapeRecipe recipe)
    {
        // Validation runs before the connection opens, so an invalid recipe never touches the
        // file.
        recipe.Validate();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = UnitSchema.UpsertRuntimeShape;
        command.Parameters.AddWithValue("$id", recipe.Id);
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(recipe));
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    public void Delete(string id)
    {
        // Ids that are blank or longer than 128 characters are rejected before any database work.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 128)
        {
            throw new ArgumentException("Formos identifikatorius nekorektiškas.");
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Both statements run in one command. A built-in id matches only the UPDATE, which keeps
        // the row but sets Disabled and Modified. A user id matches only the DELETE, so user
        // shapes cannot be restored.
        command.CommandText =
            "UPDATE RuntimeShape SET Disabled=1, Modified=CURRENT_TIMESTAMP WHERE Id=$id AND Built_In=1;" +
            "DELETE FROM RuntimeShape WHERE Id=$id AND Built_In=0;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    public int RestoreDeleted()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = UnitSchema.RestoreDeletedRuntimeShapes;
        // Returns the number of rows that the restore statement changed.
        return command.ExecuteNonQuery();
    }
}
