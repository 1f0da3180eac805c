/*
 * Describes one persisted straight, open rebar as an immutable record and checks each field before
 * it is used or stored. Validate enforces the schema version, a steel grade from a fixed list, a
 * diameter range, a positive quantity, the single "straight-open" shape with exactly two vertices,
 * and a bounded profile id. ToPath and CreateStraight both run Validate before they return.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Persistence;

/// <summary>Single-path rebar representation for the new straight/open bar creation flow.</summary>
public sealed record BarEntityData
{
    /// <summary>
    /// Validate rejects any other value, and the codec probes the raw JSON for it before
    /// deserializing.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public required int SchemaVersion { get; init; }
    public required string EntityId { get; init; }
    public required string Mark { get; init; }
    public required double DiameterMm { get; init; }
    public required string SteelGrade { get; init; }
    public required int Quantity { get; init; }
    public required string ShapeKind { get; init; }
    public required IReadOnlyList<Point2> VerticesMm { get; init; }
    public string? StandardProfileId { get; init; }

    public void Validate()
    {
        if (SchemaVersion != CurrentSchemaVersion) throw new NotSupportedException("Bar-entity schema version not supported.");
        // CreateStraight writes the 32-hex-digit "N" format, which Guid.TryParse accepts as well
        // as the hyphenated form.
        if (!Guid.TryParse(EntityId, out _)) throw new ArgumentException("EntityId must be a valid GUID.");
        if (string.IsNullOrWhiteSpace(Mark) || Mark.Length > 100) throw new ArgumentException("Mark must be 1 to 100 characters.");
        if (SteelGrade is not ("A400" or "A500HW" or "A240NP")) throw new ArgumentException("Unsupported steel grade.");
        // NaN and infinities fail IsFinite before the range checks, which allow (0, 100] mm.
        if (!double.IsFinite(DiameterMm) || DiameterMm <= 0 || DiameterMm > 100) throw new ArgumentOutOfRangeException(nameof(DiameterMm));
        if (Quantity <= 0) throw new ArgumentOutOfRangeException(nameof(Quantity));
        if (ShapeKind != "straight-open") throw new NotSupportedException("Unsupported bar shape.");
        // Exactly two vertices are required, matching the start and end points stored by
        // CreateStraight.
        if (VerticesMm is null || VerticesMm.Count != 2) throw new ArgumentException("Bar shape requires an open path with at least two vertices.");
        // The path is built and discarded, so any exception from its constructor also fails
        // validation.
        _ = new BarPath(VerticesMm);
        if (StandardProfileId is { Length: > 128 }) throw new ArgumentException("Standard profile identifier is too long.");
    }

    public BarPath ToPath()
    {
        // A record built with an object initializer is still checked before a path is made from
        // it.
        Validate();
        return new BarPath(VerticesMm);
    }

    public static BarEntityData CreateStraight(
        string mark,
        double diameterMm,
        string steelGrade,
        int quantity,
        Point2 startMm,
        Point2 endMm,
        string? standardProfileId = null)
    {
        var data = new BarEntityData
        {
            SchemaVersion = CurrentSchemaVersion,
            EntityId = Guid.NewGuid().ToString("N"),
            Mark = mark,
            DiameterMm = diameterMm,
            SteelGrade = steelGrade,
            Quantity = quantity,
            ShapeKind = "straight-open",
            VerticesMm = new[] { startMm, endMm },
            StandardProfileId = standardProfileId
        };
        // Each call generates a new GUID, so identical arguments give different EntityIds.
        data.Validate();
        return data;
    }
}
