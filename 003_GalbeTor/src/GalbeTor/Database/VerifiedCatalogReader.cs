using Catalog;
using Microsoft.Data.Sqlite;

namespace GalbeTor.Database;

public sealed record VerifiedCatalogEntry(
    string Id,
    string Designation,
    string SourceId,
    string Publisher,
    string SourceTitle,
    string SourceEdition,
    string? SourceUrl,
    string VerifiedUtc);

/// <summary>
/// Opens a fresh read-only connection per call; nothing is cached between calls.
/// </summary>
public sealed class VerifiedCatalogReader(string databasePath)
{
    public IReadOnlyList<VerifiedCatalogEntry> SteelGrades() =>
        Query("SteelGrade", "MaterialStandards");

    public IReadOnlyList<VerifiedCatalogEntry> ConcreteClasses() =>
        Query("ConcreteClass", "MaterialStandards");

    private IReadOnlyList<VerifiedCatalogEntry> Query(string designationKind, string scope)
    {
        // A missing database file yields an empty list rather than an error, so callers cannot
        // tell absence from no matches.
        if (!File.Exists(databasePath)) return [];
        // The native SQLite library must be ready before the first connection opens.
        NativeLoader.EnsureInitialized();
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(databasePath),
            Mode = SqliteOpenMode.ReadOnly,
            // Unpooled, so the schemas attached below leave with the connection.
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // The given file is attached under the schema name the query uses, and sqlean_is_url is
        // registered here: it accepts an absolute http or https URL.
        connection.CreateFunction("sqlean_is_url", (string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https");
        using var command = connection.CreateCommand();
        // Schema names are interpolated, so scope must stay a fixed internal name; the kind and
        // the attached path are bound as parameters.
        command.CommandText = $"""
ATTACH DATABASE $path AS {scope};
SELECT m.id, m.designation, m.source_id, s.publisher, s.title, s.edition, s.url, s.verified_utc
  FROM {scope}.materials AS m
  JOIN {scope}.sources AS s ON s.id=m.source_id
 WHERE m.designation_kind=$kind AND m.source_bound=1 AND s.verified_utc IS NOT NULL AND (s.url IS NULL OR s.url='' OR sqlean_is_url(s.url)=1)
 ORDER BY m.designation;
""";
        var kind = command.CreateParameter();
        kind.ParameterName = "$kind";
        kind.Value = designationKind;
        command.Parameters.Add(kind);
        command.Parameters.AddWithValue("$path", builder.DataSource);
        var entries = new List<VerifiedCatalogEntry>();
        using var reader = command.ExecuteReader();
        // Every column except the URL is read as non-null text, so a null in any of them throws
        // here.
        while (reader.Read())
            entries.Add(new VerifiedCatalogEntry(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.GetString(7)));
        return entries;
    }
}
