/*
 * Immutable records for a mesh layout result, holding its angle, phase, covered rings, panels and
 * area totals, from which the overlap and cut-off areas are derived.
 */
using GalbeTor.Geometry;
using Clipper2Lib;

namespace GalbeTor.Core.Detailing;

public sealed record MeshWire(Point2 Start, Point2 End);

public sealed record MeshLayout(
    double AngleDegrees,
    double PhaseX,
    double PhaseY,
    Point2[][] CoveredRingsMm,
    IReadOnlyList<MeshPanel> Panels,
    double NetAreaMm2,
    double InstalledAreaMm2,
    double PurchasedAreaMm2,
    double UncoveredAreaMm2,
    int Candidates)
{
    public MeshCuttingPlan? CuttingPlan { get; init; }
    /// <summary>
    /// Clamped at zero: for example, installed 12 and net 10 gives 2, while installed 9 gives 0.
    /// </summary>
    public double OverlapAreaMm2 => Math.Max(0d, InstalledAreaMm2 - NetAreaMm2);
    /// <summary>
    /// Purchased area not installed, clamped at zero in the same way.
    /// </summary>
    public double CutOffAreaMm2 => Math.Max(0d, PurchasedAreaMm2 - InstalledAreaMm2);
}
