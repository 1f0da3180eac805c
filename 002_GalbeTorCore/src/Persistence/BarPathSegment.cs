using System.Text.Json;
using System.Text.Json.Serialization;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Persistence;

/// <summary>Authoritative geometry of one open-path segment.</summary>
public sealed record BarPathSegment
{
    /// <summary>The two segment kinds; every holder of segment kinds refers to these.</summary>
    public const string KindLine = "line", KindArc = "arc", Line = KindLine, Arc = KindArc;

    /// <summary>line or arc.</summary>
    public required string Kind { get; init; }

    /// <summary>Segment start in millimeter coordinates.</summary>
    public required Point2 StartMm { get; init; }

    /// <summary>Segment end in millimeter coordinates.</summary>
    public required Point2 EndMm { get; init; }

    /// <summary>Arc center; required only for arcs.</summary>
    public Point2? CenterMm { get; init; }

    /// <summary>Arc winding.</summary>
    public bool CounterClockwise { get; init; } = true;

    /// <summary>True hook/bend, never straightened by optimization.</summary>
    public bool IsAutomaticBend { get; init; }

    /// <summary>
    /// The endpoint check applies to both kinds; the center check applies only to arcs.
    /// </summary>
    public void Validate()
    {
        if (!double.IsFinite(StartMm.X) || !double.IsFinite(StartMm.Y) ||
            !double.IsFinite(EndMm.X) || !double.IsFinite(EndMm.Y))
            throw new ArgumentException("Path segment endpoints must be finite.");
        // Equal endpoints give a distance of exactly 0, so the comparison rejects only truly
        // coincident points.
        if (StartMm.DistanceTo(EndMm) <= 0.0) throw new ArgumentException("Zero-length bar segments are not allowed.");

        if (Kind == "line")
        {
            if (CenterMm is not null) throw new ArgumentException("A line segment must not have an arc center.");
            return;
        }

        if (Kind != "arc") throw new NotSupportedException($"Unsupported bar segment kind '{Kind}'.");
        // A null center and a center with NaN or infinite coordinates are both rejected by this
        // one pattern.
        if (CenterMm is not { X: var x, Y: var y } || !double.IsFinite(x) || !double.IsFinite(y))
            throw new ArgumentException("An arc segment requires a finite center.");

        var radius = CenterMm.Value.DistanceTo(StartMm);
        var otherRadius = CenterMm.Value.DistanceTo(EndMm);
        // Tolerance is the larger of 1e-6 mm and a relative 1e-8; for example, at radius 500 it
        // stays at 1e-6, and at radius 1,000,000 it becomes 0.01.
        if (radius <= 0.0 || Math.Abs(radius - otherRadius) > Math.Max(1e-6, radius * 1e-8))
            throw new ArgumentException("Arc endpoints must be at the same radius from the center.");
    }
}
