/*
 * Two immutable records: one holds section settings with defaults (two integer scales, a cover
 * value, three flags, an optional colour string and three arrays), and the other bundles a
 * bar-curve document, a point outline, bar circles and string-keyed counts.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public sealed record CrossSectionOptions {
    public string Label { get; init; } = "○  截面";
    public int SheetScale { get; init; } = 50;
    public int DetailScale { get; init; } = 20;
    public double CoverMm { get; init; } = 30;
    public bool AutoDiscover { get; init; }
    public bool ReverseView { get; init; }
    public bool RepresentativeLinkConfirmed { get; init; }
    public string? StirrupColorHex { get; init; }
    /// <summary>
    /// These arrays start empty rather than null, but an initializer can still set them to null.
    /// </summary>
    public CrossSectionSourceColor[] SourceColors { get; init; } = [];
    public CrossSectionPlacedBar[] Placements { get; init; } = [];
    public CrossSectionRow[] Rows { get; init; } = [];
}

public sealed record CrossSectionResult(BarCurveDocument Stirrup, Point2[] Concrete, IReadOnlyList<SectionBarCircle> Bars, IReadOnlyDictionary<string, int> Counts);
