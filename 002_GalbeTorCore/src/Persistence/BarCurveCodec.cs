using System.Text.Json;

namespace GalbeTor.Core.Persistence;

/// <summary>Strict UTF-8 JSON codec for the bar-curve record.</summary>
public static class BarCurveCodec
{
    /// <summary>Dictionary key of a bar's pending snapshot, kept apart from its record.</summary>
    public const string SnapshotKey = "VELLAVIA_GALBETOR_BAR_SNAPSHOT";

    /// <summary>Names are camel-cased and bound with their exact casing.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Serialize(BarCurveDocument bar)
    {
        ArgumentNullException.ThrowIfNull(bar);
        bar.Validate();
        return JsonSerializer.Serialize(bar, Options);
    }

    public static BarCurveDocument Deserialize(string json)
    {
        JsonSchemaVersion.Validate(json, BarCurveDocument.CurrentSchemaVersion);
        var value = JsonSerializer.Deserialize<BarCurveDocument>(json, Options)
            ?? throw new FormatException("Bar-curve payload is not a valid representation.");
        value.Validate();
        return value;
    }
}
