/*
 * One placed drawing: slot, origin-shifted document, chosen section cut (-1 when none) and origin.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;
public sealed record BeamPlacedSource(string Slot, BarCurveDocument Document, int SectionIndex, Point2 OriginMm,
    string? ParentSlot = null);
