/*
 * A bar's slot, mark, diameter and centre; Lane defaults to 0 and ParentSlot to null.
 */
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public sealed record BeamSectionPoint(string Slot, string Mark, double DiameterMm, Point2 Centre)
{
    public string? ParentSlot { get; init; }
    public int Lane { get; init; }
}
