/*
 * Immutable record of one numbered mesh panel, with its origin, cut rings and area.
 */
#nullable enable
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing
{
    public sealed record MeshPanel(
        int Number,
        Point2 OriginMm,
        Point2[][] CutRingsMm,
        double AreaMm2);
}
