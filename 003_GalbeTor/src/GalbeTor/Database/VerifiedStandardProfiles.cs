/*
 * Reads standard profiles for one two-letter jurisdiction from a SQLite file, keeping only those
 * whose adoption source is verified and has an absolute http or https URL. ForJurisdiction
 * delegates to ForJurisdictionHistory and then keeps the profiles whose effective interval covers
 * the assessment date. ForJurisdictionHistory opens the file read-only, attaches it under the two
 * schema names the query uses, and maps each row to a VerifiedStandardProfile. AppliesOn parses
 * the stored effective dates again on every call.
 */
using System.Globalization;
using Catalog;
using Microsoft.Data.Sqlite;

namespace GalbeTor.Database;

public sealed record VerifiedStandardProfile(
    string ProfileId,
    string Jurisdiction,
    string StandardCode,
    string Edition,
    string? NationalAnnex,
    string? AnnexReference,
    string StandardSourceId,
    string AdoptionSourceId,
    string AdoptionPublisher,
    string AdoptionTitle,
    string AdoptionEdition,
    string? EffectiveFrom,
    string? EffectiveTo)
{
    /// Intervals are inclusive on both ends; null means no boundary.
    public bool AppliesOn(DateOnly date)
    {
        var from = Parse(EffectiveFrom);
        var to = Parse(EffectiveTo);
        // Equal bounds are allowed and match exactly that one day; only a start after the end is
        // rejected.
        if (from is not null && to is not null && from > to)
            throw new FormatException($"{ProfileId} has reversed applicability interval.");
        return (from is null || date >= from.Value)
            && (to is null || date <= to.Value);
    }

    private DateOnly? Parse(string? value)
    {
        if (value is null) return null;
        // The exact format throws on anything other than a plain year-month-day date, so a bad
        // value surfaces as an error rather than being read as unbounded.
        if (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date))
            throw new FormatException($"{ProfileId} has a non-ISO-calendar applicability date '{value}'.");
        return date;
    }
}

public sealed class VerifiedStandardProfiles(string databasePath)
{
    public IReadOnlyList<VerifiedStandardProfile> ForJurisdiction(
        string jurisdiction, DateOnly? assessmentDate = null)
    {
        // The default is today's UTC date, which can differ from the local date near midnight.
        var date = assessmentDate
            ?? DateOnly.FromDateTime(DateTime.UtcNow);
        return ForJurisdictionHistory(jurisdiction)
            .Where(p => p.AppliesOn(date)).ToArray();
    }

    public IReadOnlyList<VerifiedStandardProfile> ForJurisdictionHistory(string jurisdiction)
    {
        // Only uppercase ASCII letters pass, so a lowercase code throws. The null and whitespace
        // test runs first so Length is never read on null.
        if (string.IsNullOrWhiteSpace(jurisdiction) || jurisdiction.Length != 2
            || jurisdiction.Any(c => c is < 'A' or > 'Z'))
            throw new ArgumentException("Jurisdiction must be a two-letter code.", nameof(jurisdiction));
        // Validation comes first, so a bad code throws even when the file is absent.
        if (!File.Exists(databasePath)) return [];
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
        // As in VerifiedCatalogReader: the given file is attached under both schema names the
        // query uses, and sqlean_is_url is registered.
        connection.CreateFunction("sqlean_is_url", (string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https");
        using var command = connection.CreateCommand();
        // Unlike the catalog reader, a null or relative adoption URL fails sqlean_is_url here, so
        // such profiles are excluded.
        command.CommandText = """
ATTACH DATABASE $path AS StandardProfiles; ATTACH DATABASE $path AS Sources;
SELECT p.id, p.jurisdiction, p.standard_code, p.edition, p.national_annex, p.annex_reference,
       p.standard_source_id, p.adoption_source_id, adoption.publisher, adoption.title,
       adoption.edition, p.effective_from, p.effective_to
  FROM StandardProfiles.standard_profiles AS p
  JOIN Sources.sources AS adoption ON adoption.id = p.adoption_source_id
 WHERE p.jurisdiction = $jurisdiction
   AND adoption.verified_utc IS NOT NULL AND sqlean_is_url(adoption.url) = 1
 ORDER BY p.standard_code;
""";
        command.Parameters.AddWithValue("$jurisdiction", jurisdiction);
        command.Parameters.AddWithValue("$path", builder.DataSource);
        var profiles = new List<VerifiedStandardProfile>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            profiles.Add(new VerifiedStandardProfile(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.GetString(6), reader.GetString(7), reader.GetString(8), reader.GetString(9),
                reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11),
                reader.IsDBNull(12) ? null : reader.GetString(12)));
        // The result is discarded; each call parses both dates, so one malformed or reversed
        // interval makes the whole call throw.
        foreach (var profile in profiles) profile.AppliesOn(DateOnly.FromDateTime(DateTime.UtcNow));
        return profiles;
    }
}
