/*
 * Checks every station of a bar's distribution against the members already accepted, and throws
 * when two members would come closer than the required centreline spacing. Each member is a
 * polyline sampled from the bar with its distribution removed. For an untapered plan it is the
 * shifted baseline; for a tapered plan it is resampled from a rebuilt member. Members are compared
 * in station order, first by their extent along the distribution axis and only then segment by
 * segment through SegmentDistance, which relies on Cross and PointSegment.
 */
using System.Linq;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
namespace GalbeTor.Core.Detailing;
/// <summary>Rejects distributed fibre paths that would physically overlap.</summary>
public static class BarDistributionClearance
{
    public static void Validate(BarCurveDocument bar)
    {
        var b = bar.BarDistribution; if (b is null) return;
        var stations = b.StationsMm();
        // The limit is centre to centre: the diameter plus the regulation clear gap. A 12 mm bar
        // with a 20 mm gap needs 32 mm between polylines, and a path containing any arc needs
        // another 0.02.
        double minClear = bar.DiameterMm + RegulationAuthority.MinimumClearMm(bar.DiameterMm, RegulationRules.Current.Detailing.MaximumAggregateMm, 1d, 5d), tolerance = bar.Segments.Any(s => s.Kind == BarSegmentKind.Arc) ? .02 : 0;
        var sourceOnly = bar with { BarDistribution = null, Quantity = 1 };
        var baseline = SlabBarSourcePlacement.Sample(sourceOnly, 0.01);
        // Both guards share one limit; this one bounds the sampled points over all stations before
        // any member is built.
        if ((long)baseline.Count * stations.Count > 20_000_000) throw new ArgumentException(GalbeTorText.Get("bar.dist.too.many"));
        double tp = (b.EndMm.X - b.StartMm.X) / b.LengthMm, tq = (b.EndMm.Y - b.StartMm.Y) / b.LengthMm;
        var accepted = new List<(Point2[] Points, double Low, double High)>(); long comparisons = 0;
        var sourceDirection = BarDistributionGeometry.SourceDirection(bar.Segments);
        foreach (var station in stations)
        {
            var member = b.Taper is null ? baseline.Select(p => BarDistributionGeometry.MemberPoint(p, bar.Segments[0].StartMm, b, station, sourceDirection)).ToArray()
                : SlabBarSourcePlacement.Sample(sourceOnly with { Segments = TrapezoidalDistributionGeometry.Member(bar.Segments, bar.DiameterMm, b, station) }, 0.01).ToArray();
            // Projecting onto the unit axis (tp, tq) gives the member's extent along the
            // distribution. A projection never increases a distance, so a gap between intervals is
            // a lower bound on the true gap.
            double low = member.Min(p => p.X * tp + p.Y * tq), high = member.Max(p => p.X * tp + p.Y * tq);
            foreach (var prior in accepted)
            {
                if (low - prior.High >= minClear + tolerance || prior.Low - high >= minClear + tolerance) continue;
                // The count adds up over the whole bar, so many close pairs can trip the limit
                // even when each pair alone is small.
                comparisons += (long)(prior.Points.Length - 1) * (member.Length - 1); if (comparisons > 20_000_000) throw new ArgumentException(GalbeTorText.Get("bar.dist.too.many"));
                for (int i = 1; i < member.Length; i++) for (int j = 1; j < prior.Points.Length; j++)
                {
                    // The 1e-7 lets members lying exactly at the limit pass despite rounding.
                    if (SegmentDistance(member[i - 1], member[i], prior.Points[j - 1], prior.Points[j]) + 1e-7 < minClear + tolerance)
                        throw new ArgumentException(GalbeTorText.Get("bar.dist.overlap"));
                }
            }
            accepted.Add((member, low, high));
        }
    }
    /// <summary>
    /// Twice the signed area of triangle a, b, p: positive when p lies left of a→b and zero when it
    /// is collinear.
    /// </summary>
    internal static double Cross(Point2 a, Point2 b, Point2 p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
    private static double SegmentDistance(Point2 a, Point2 b, Point2 c, Point2 d)
    {
        // When the bounding boxes overlap and each segment's endpoints lie on opposite sides of,
        // or on, the other's line, the segments touch or cross. Otherwise the nearest pair always
        // involves an endpoint.
        if (Math.Max(a.X, b.X) >= Math.Min(c.X, d.X) && Math.Max(c.X, d.X) >= Math.Min(a.X, b.X) &&
            Math.Max(a.Y, b.Y) >= Math.Min(c.Y, d.Y) && Math.Max(c.Y, d.Y) >= Math.Min(a.Y, b.Y) &&
            Cross(a, b, c) * Cross(a, b, d) <= 0 && Cross(c, d, a) * Cross(c, d, b) <= 0) return 0;
        return Math.Min(Math.Min(PointSegment(a, c, d), PointSegment(b, c, d)), Math.Min(PointSegment(c, a, b), PointSegment(d, a, b)));
    }
    internal static double PointSegment(Point2 p, Point2 a, Point2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, den = dx * dx + dy * dy;
        // t is the clamped projection parameter. For p (5,5) against a (0,0) to b (10,0), t is 0.5
        // and the distance is 5. A zero-length segment measures from a.
        double t = den == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / den, 0, 1);
        return p.DistanceTo(new(a.X + t * dx, a.Y + t * dy));
    }
}
