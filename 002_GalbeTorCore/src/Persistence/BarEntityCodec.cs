using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeTor.Core.Persistence;

/// <summary>Strict UTF-8 JSON codec for the new single-path rebar representation.</summary>
public static class BarEntityCodec
{
    /// <summary>
    /// Property names must match the serialized casing exactly, so a differently cased key is not
    /// bound.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false,
        // Written camel-cased, so the schemaVersion probe finds the version it wrote.
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Serialize(BarEntityData bar)
    {
        ArgumentNullException.ThrowIfNull(bar);
        // Validating before writing keeps invalid bars out of saved files.
        bar.Validate();
        return JsonSerializer.Serialize(bar, Options);
    }

    public static BarEntityData Deserialize(string json)
    {
        // The version is probed on the raw JSON before binding, so a payload with another version
        // fails as NotSupported rather than as a binding error.
        JsonSchemaVersion.Validate(json, BarEntityData.CurrentSchemaVersion);
        var value = JsonSerializer.Deserialize<BarEntityData>(json, Options)
            ?? throw new FormatException("Bar-entity payload is not a valid representation.");
        // Deserialization fills required members but not the value rules, so they are checked
        // here.
        value.Validate();
        return value;
    }
}
