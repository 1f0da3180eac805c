/*
 * Holds a mesh-area model and round-trips it through System.Text.Json. Validate runs before every
 * Serialize and after every Deserialize, so a document that fails the checks is neither written
 * nor returned. Validate checks the version, id formats, drawing unit, non-null parts and option
 * strings, then the optional sheet fields, and finally hands off to Product.Validate.
 */
#nullable enable

using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Mesh-area model: the mesh product, its boundary contour and layout options,
/// stored as JSON.
/// </summary>
public sealed record MeshAreaDocument
{
    /// <summary>
    /// Left out of the JSON while null. Validate accepts null but rejects a blank value, more than
    /// 32 characters, or any control character.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SheetMark { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SheetDisplayMode { get; init; }

    public string? RegulationsRevision { get; init; }

    public int Version { get; init; } = 1;
    /// <summary>
    /// Each new instance gets its own D-format GUID, and Validate requires Id to parse as a GUID.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);

    public WeldedMeshProduct Product { get; init; } = new();
    public MeshBoundary Boundary { get; init; } = new();
    public MeshAreaOptions Options { get; init; } = new();
    /// <summary>
    /// Validate accepts only exactly 1, 10 or 1000, so a value such as 100 makes the document
    /// invalid.
    /// </summary>
    public double DrawingUnitMm { get; init; } = 10.0;

    public string? ElementId { get; init; }
    public string ElementName { get; init; } = "Сетка";

    public void Validate()
    {
        // Every structural problem raises the same exception. ElementId may be null, but when
        // present it must parse as a GUID.
        if (Version != 1
            || !Guid.TryParse(Id, out _)
            || DrawingUnitMm is not (1 or 10 or 1000)
            || ElementId is not null && !Guid.TryParse(ElementId, out _)
            || ElementName is null
            || Product is null
            || Boundary is null
            || Options is null
            || Boundary.Outer is null
            || Boundary.Holes is null
            || string.IsNullOrWhiteSpace(Options.Location)
            || string.IsNullOrWhiteSpace(Options.LapBasis))
        {
            throw new ArgumentException("MeshAreaDocument поврежден.");
        }

        if (SheetMark is not null
            && (string.IsNullOrWhiteSpace(SheetMark)
                || SheetMark.Length > 32
                || SheetMark.Any(char.IsControl)))
        {
            throw new ArgumentException("Марка листа некорректна.");
        }

        // The comparison is case-sensitive, so "piece" is rejected.
        if (SheetDisplayMode is not (null or "Piece" or "Resolved"))
        {
            throw new ArgumentException("Режим отображения листа некорректен.");
        }

        Product.Validate();
    }

    public string Serialize()
    {
        Validate();
        return JsonSerializer.Serialize(this);
    }

    public static MeshAreaDocument Deserialize(string json)
    {
        // A JSON literal null yields null here and becomes an ArgumentException, while malformed
        // JSON throws the serializer's own JsonException.
        var document = JsonSerializer.Deserialize<MeshAreaDocument>(json)
            ?? throw new ArgumentException("MeshAreaDocument не является JSON.");
        document.Validate();
        return document;
    }
}
