/*
 * One placed section bar circle, with an optional colour and placement key.
 */
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public sealed record SectionBarCircle(Point2 CenterMm, double DiameterMm, string SourceEntityId, string Mark, string Row)
{
    public string? ColorHex { get; init; }
    public string? PlacementKey { get; init; }
}
