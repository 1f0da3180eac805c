using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Source colour for a typed stirrup/rebar on a cross-section.</summary>
public sealed record CrossSectionSourceColor(string SourceId, string ColorHex);

/// <summary>One placed bar, coloured from its integrated source member.</summary>
public sealed record CrossSectionPlacedBar(string SourceId, Point2 CenterMm)
{
    /// <summary>
    /// Both values are optional and stay null unless set at construction.
    /// </summary>
    public string? ColorHex { get; init; }
    public string? PlacementKey { get; init; }
}

/// <summary>One outcome of a double-click or cross-cut inspection.</summary>
public sealed record CrossSectionHit(Point2 Point, int Count);
