/*
 * A bar's centre, diameter, slot and role within a beam section.
 */
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public sealed record BeamSectionPoint(Point2 Centre, double DiameterMm, string Slot, string Role);
