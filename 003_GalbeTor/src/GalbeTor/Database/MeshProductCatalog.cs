/*
 * Keeps a SQLite catalog of welded mesh products, together with their manufacturers or sources and
 * their steel grades. EnsureReferenceProducts runs first on each Read and ImportCustom call. In
 * one transaction it upserts the built-in reference manufacturer and its products, runs the prune
 * statement, and then upserts every entry from SourceCatalog.Sources with its grade and rows. Read
 * joins these tables into validated WeldedMeshProduct values in a fixed order. ImportCustom adds
 * user rows, and each row gets its own source and grade records under fresh keys.
 */
using Catalog;
using Microsoft.Data.Sqlite;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Versioning;

namespace GalbeTor.Database;

public sealed class MeshProductCatalog(string databasePath)
{
    public const string ReferenceUrl =
        "https://sidenor.gr/en/products-and-solutions/sd-concrete-reinforcing-steel/sd-reinforcing-grid/sd-wire-mesh/";

    /// <summary>
    /// Default file location under the current user's application data folder.
    /// </summary>
    public static string ApplicationPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalbeTor", "Catalogs", "mesh.db");

    /// <summary>
    /// Unlike the bar shape catalog, this method does not create the schema itself. Callers run
    /// CatalogDatabase.Initialize, either directly or through EnsureReferenceProducts. Foreign key
    /// enforcement is turned on through the connection string.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        NativeLoader.EnsureInitialized();
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(databasePath),
            ForeignKeys = true
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Runs one parameterized statement inside the caller's transaction. Each tuple gives a
    /// parameter name and its value.
    /// </summary>
    private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql,
        params (string Parameter, object? Value)[] values)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var value in values)
        {
            // A null value is bound as DBNull.Value so that it is stored as SQL NULL, for example
            // a product with no sheet mass.
            command.Parameters.AddWithValue(value.Parameter, value.Value ?? DBNull.Value);
        }

        command.ExecuteNonQuery();
    }

    public void EnsureReferenceProducts()
    {
        new CatalogDatabase(databasePath).Initialize();
        using var connection = OpenConnection();
        // Everything up to the final Commit shares this transaction. If any statement throws, the
        // transaction is disposed without a commit and the reference data is left as it was.
        using var transaction = connection.BeginTransaction();
        Execute(connection, transaction, UnitSchema.UpsertMeshManufacturer,
            ("$id", SourceCatalog.ManufacturerId),
            ("$edition", SourceCatalog.Edition),
            ("$url", ReferenceUrl));
        Execute(connection, transaction, UnitSchema.UpsertMeshSteelGrade,
            ("$mid", SourceCatalog.ManufacturerId));
        // The prune statement runs after the manufacturer and grade upserts and before the product
        // upserts below.
        Execute(connection, transaction, UnitSchema.PruneMeshProducts);

        // The tuple items bind in order to $dx, $dy, $sx and $sy for each designation.
        var references = new (string, double, double, double, double)[]
        {
            ("CUSTOM", 4, 4, 150, 250), ("Q188C*", 4.2, 4.2, 150, 250),
            ("C788", 4, 4, 100, 250), ("C785", 5, 4.2, 150, 250),
            ("Q221C*", 4.2, 4.2, 100, 250), ("Q283C*", 4.6, 4.2, 100, 250),
            ("C188*", 6, 4.2, 150, 250), ("C221*", 5, 4.2, 100, 250),
            ("C283*", 6.5, 4.2, 150, 250), ("C269*", 5.5, 4.2, 100, 250),
            ("C385", 7, 5, 150, 250), ("C335*", 6, 4.2, 100, 250),
            ("C385Q385A", 6.5, 4.6, 100, 250), ("C385Q385", 8, 5, 150, 250),
            ("Q503", 8.5, 5, 150, 250), ("C503Q385", 7, 5, 100, 250),
            ("C617", 9, 6, 150, 250), ("C385Q385B", 7.5, 5.5, 100, 250),
            ("C503Q503", 8, 6, 100, 250), ("C785(2)", 10, 6, 150, 250),
            ("C670", 9.5, 7, 100, 250), ("C785/C503", 10, 7.5, 100, 250),
            ("Q188C", 4, 4, 150, 150), ("Q188C*(2)", 4.2, 4.2, 150, 150),
            ("Q335C*", 5, 5, 200, 200), ("Q221C(2)", 4, 4, 100, 100),
            ("C283*(2)", 5, 5, 150, 150), ("Q221C*(2)", 4.2, 4.2, 100, 100),
            ("Q385/Q188", 6, 6, 200, 200), ("Q283C*(2)", 4.6, 4.6, 100, 100),
            ("Q385/Q283", 6, 6, 150, 150), ("Q269C(2)", 5, 5, 100, 100),
            ("Q385/Q335", 6.5, 6.5, 150, 150), ("Q385/Q283(2)", 5.5, 5.5, 100, 100),
            ("Q503/C283", 8, 8, 200, 200), ("Q335/C269", 7, 7, 150, 150),
            ("Q283/Q221", 6, 6, 100, 100), ("Q385/Q188(2)", 6.5, 6.5, 100, 100),
            ("Q385/Q335(2)", 8, 8, 150, 150), ("Q503/Q269", 8.5, 8.5, 150, 150),
            ("Q335/C283", 7, 7, 100, 100), ("Q670/Q385", 10, 10, 200, 200),
            ("Q670/Q503", 9, 9, 150, 150), ("Q385/C335", 7.5, 7.5, 100, 100),
            ("Q503/Q385", 8, 8, 100, 100), ("Q670/Q503(2)", 10, 10, 150, 150),
            ("Q503/Q503", 8.5, 8.5, 100, 100), ("Q670/Q385(2)", 9, 9, 100, 100),
            ("Q670/Q503A", 9.5, 9.5, 100, 100), ("Q785/Q503", 10, 10, 100, 100)
        };
        foreach (var reference in references)
        {
            Execute(connection, transaction, UnitSchema.UpsertMeshProduct,
                ("$id", SourceCatalog.ManufacturerId + ":" + reference.Item1),
                ("$name", reference.Item1),
                ("$dx", reference.Item2),
                ("$dy", reference.Item3),
                ("$sx", reference.Item4),
                ("$sy", reference.Item5),
                ("$mid", SourceCatalog.ManufacturerId));
        }

        foreach (var source in SourceCatalog.Sources)
        {
            // Each source gets one grade record, keyed by the source id plus ":grade", and all of
            // its rows point to it.
            var gradeId = source.Id + ":grade";
            Execute(connection, transaction, UnitSchema.UpsertMeshSource,
                ("$id", source.Id),
                ("$manufacturer", source.Manufacturer),
                ("$edition", source.Edition),
                ("$url", source.Url));
            Execute(connection, transaction, UnitSchema.UpsertMeshSourceSteelGrade,
                ("$id", gradeId),
                ("$name", source.Grade),
                ("$country", source.Country),
                ("$mid", source.Id));
            foreach (var row in source.Rows)
            {
                Execute(connection, transaction, UnitSchema.UpsertMeshSourceProduct,
                    ("$id", source.Id + ":" + row.Code),
                    ("$manufacturer", source.Manufacturer),
                    ("$country", source.Country),
                    ("$name", row.Name),
                    ("$dx", row.DeltaX),
                    ("$dy", row.DeltaY),
                    ("$sx", row.SpacingX),
                    ("$sy", row.SpacingY),
                    ("$width", row.Width),
                    ("$length", row.Length),
                    ("$mass", row.Mass),
                    ("$grade", gradeId),
                    ("$mid", source.Id));
            }
        }

        transaction.Commit();
    }

    public IReadOnlyList<WeldedMeshProduct> Read()
    {
        // Reseeds the reference data on every call, so that the data is always present before the
        // query.
        EnsureReferenceProducts();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The inner joins drop products whose manufacturer or source row is missing. The left join
        // keeps products without a grade, whose grade becomes an empty string below.
        command.CommandText =
            "SELECT p.Id,p.Designation,m.Name,p.Country,g.Name,p.Dx,p.Dy,p.Sx,p.Sy,p.Length_Mm,p.Width_Mm,p.Mass_Kg,s.Id,p.Source_Url,s.Edition,p.Status " +
            "FROM MeshProduct p JOIN MeshManufacturer m ON m.Id=p.Manufacturer_Id " +
            "LEFT JOIN MeshSteelGrade g ON g.Id=p.Steel_Grade_Id JOIN MeshSource s ON s.Id=p.Source_Id";
        using var reader = command.ExecuteReader();
        var products = new List<WeldedMeshProduct>();
        while (reader.Read())
        {
            var product = new WeldedMeshProduct
            {
                Id = reader.GetString(0), Designation = reader.GetString(1), Manufacturer = reader.GetString(2),
                Country = reader.GetString(3), SteelGrade = reader.IsDBNull(4) ? "" : reader.GetString(4),
                DiameterX = reader.GetDouble(5), DiameterY = reader.GetDouble(6), SpacingX = reader.GetDouble(7),
                SpacingY = reader.GetDouble(8), LengthMm = reader.GetDouble(9), WidthMm = reader.GetDouble(10),
                SheetMassKg = reader.IsDBNull(11) ? null : reader.GetDouble(11), SourceId = reader.GetString(12),
                SourceUrl = reader.IsDBNull(13) ? "" : reader.GetString(13), SourceEdition = reader.GetString(14),
                Status = reader.GetString(15)
            };
            // One invalid row makes the whole Read throw, so no partial list is returned.
            product.Validate();
            products.Add(product);
        }

        // Sorts by manufacturer rank, then by manufacturer name and designation ignoring case. The
        // ordinal Id is the last tiebreak, which makes the order fully deterministic.
        return products.OrderBy(p => MeshManufacturerOrder.Rank(p.Manufacturer),
                Comparer<int>.Default).ThenBy(p => p.Manufacturer, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Designation, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Id, StringComparer.Ordinal).ToArray();
    }

    public int ImportCustom(IEnumerable<WeldedMeshProduct> products)
    {
        // The input is materialized once, so it is counted, validated and inserted as the same set
        // of products.
        var supplied = products.ToArray();
        if (supplied.Length == 0 || supplied.Length > 1_000)
        {
            throw new ArgumentException("Tinklo katalogo importas turi būti nuo 1 iki 1000 eilučių.");
        }

        // Every product is validated before any write. A single bad row aborts the import and
        // nothing is stored.
        foreach (var product in supplied)
        {
            product.Validate();
        }

        // Builds the schema and seeds the reference data, so imported rows can be stored alongside
        // them.
        EnsureReferenceProducts();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        foreach (var product in supplied)
        {
            // Each product gets a new key made of the import prefix and a GUID in "N" form, which
            // is 32 hex digits. The source and grade ids are derived from that key, so a repeated
            // import adds new rows and never overwrites existing ones.
            var key = SourceCatalog.ImportPrefix + Guid.NewGuid().ToString("N");
            var sourceId = key + ":source";
            var gradeId = key + ":grade";
            // Each imported product gets its own manufacturer or source record, named after the
            // product's manufacturer and carrying its edition and URL.
            Execute(connection, transaction, UnitSchema.InsertMeshManufacturer,
                ("$id", sourceId), ("$manufacturer", product.Manufacturer),
                ("$note", product.Designation + " pirmintinės reikšmės"), ("$edition", product.SourceEdition),
                ("$url", product.SourceUrl));
            Execute(connection, transaction, UnitSchema.InsertMeshSteelGrade,
                ("$id", gradeId), ("$name", product.SteelGrade), ("$country", product.Country), ("$mid", sourceId));
            Execute(connection, transaction, UnitSchema.InsertMeshProduct,
                ("$id", key), ("$manufacturer", product.Manufacturer), ("$country", product.Country),
                ("$name", product.Designation), ("$dx", product.DiameterX), ("$dy", product.DiameterY),
                ("$sx", product.SpacingX), ("$sy", product.SpacingY), ("$width", product.WidthMm),
                ("$length", product.LengthMm), ("$mass", product.SheetMassKg), ("$grade", gradeId),
                ("$mid", sourceId));
        }

        // All imports commit together. The method returns the number of supplied products, and
        // this count is at most 1000.
        transaction.Commit();
        return supplied.Length;
    }
}
