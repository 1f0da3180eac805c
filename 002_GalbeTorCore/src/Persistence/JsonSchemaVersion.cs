/*
 * Reads the schema version from raw JSON before any typed deserialization, so an unknown version
 * fails loudly. The root must be an object with exactly one schemaVersion member holding a 32-bit
 * integer. That value must equal the current version or one of the additional ones.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeTor.Core.Persistence;

/// <summary>Exact-token schema probe so a destructive durable-format migration is never silent.</summary>
internal static class JsonSchemaVersion
{
    public static void Validate(string json, int currentVersion, params int[] additionalVersions)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("Durable payload is empty.", nameof(json));
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("Durable payload must be a JSON object.");
        int properties = 0;
        int version = 0;
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // The match is ordinal and case-sensitive, so a "SchemaVersion" member is ignored.
            if (property.Name != "schemaVersion") continue;
            properties++;
            if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt32(out version))
                throw new FormatException("schemaVersion must be a non-negative integer exactly once.");
        }
        // Duplicates are counted rather than letting one win, so two schemaVersion entries are
        // rejected.
        if (properties != 1) throw new FormatException("Durable payload must contain exactly one schemaVersion property.");
        if (version != currentVersion && !additionalVersions.Contains(version))
            throw new NotSupportedException($"Durable schema version {version} is not {currentVersion}; automatic migration is disabled.");
    }
}
