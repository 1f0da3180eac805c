/*
 * Creates the catalog file and its parent folder if they are missing, loads the native SQLite
 * library, and runs UnitSchema.CatalogTables so that the other catalog classes can open an
 * existing schema.
 */
using Catalog;
using Microsoft.Data.Sqlite;
using GalbeTor.Core.Versioning;

namespace GalbeTor.Database;

public sealed class CatalogDatabase(string databasePath)
{
    public void Initialize()
    {
        var full = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        NativeLoader.EnsureInitialized();
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = full,
            Mode = SqliteOpenMode.ReadWriteCreate
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = UnitSchema.CatalogTables;
        command.ExecuteNonQuery();
    }
}
