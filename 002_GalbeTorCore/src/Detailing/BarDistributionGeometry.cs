/*
 * Places one sample point of a bar copy at a station along a distribution axis, optionally turning
 * it so the source bar's longest segment runs across the axis; the result stays relative to the
 * anchor.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
namespace GalbeTor.Core.Detailing;
public static class BarDistributionGeometry
{
    /// <summary>Returns one source-point sample of a complete transverse bar member.</summary>
    public static Point2 MemberPoint(Point2 pointMm, Point2 anchorMm, StirrupDistribution plan, double stationMm, double sourceDirectionRadians = 0)
    {
        double length = plan.LengthMm;
        if (!double.IsFinite(length) || length < 1 || !double.IsFinite(stationMm))
            throw new ArgumentException(GalbeTor.Core.GalbeTorText.Get("bar.dist.length"));
        double x = pointMm.X - anchorMm.X, y = pointMm.Y - anchorMm.Y;
        if (plan.OrientBarsAcrossAxis && plan.Taper is null)
        {
            // With an axis at 90° and a source direction of 0 the angle is 180°, so (100, 0)
            // relative to the anchor becomes (-100, 0); station 200 then moves it to (-100, 200).
            double angle = Math.Atan2(plan.EndMm.Y - plan.StartMm.Y, plan.EndMm.X - plan.StartMm.X) + Math.PI / 2 - sourceDirectionRadians;
            double turnX = Math.Cos(angle), turnY = Math.Sin(angle);
            double axial = x * turnX - y * turnY, along = x * turnY + y * turnX;
            x = axial; y = along;
        }
        double axisX = (plan.EndMm.X - plan.StartMm.X) / length;
        double axisY = (plan.EndMm.Y - plan.StartMm.Y) / length;
        return new(x + axisX * stationMm, y + axisY * stationMm);
    }

    /// <summary>Uses the direction of the longest source segment.</summary>
    public static double SourceDirection(IReadOnlyList<BarPathSegment> segments)
    {
        // Chord length decides, so an arc counts by its end-to-end span. Ties keep the earlier
        // segment, and an empty list gives 0.
        var reference = segments.OrderByDescending(s => s.StartMm.DistanceTo(s.EndMm)).FirstOrDefault();
        return reference is null ? 0 : Math.Atan2(reference.EndMm.Y - reference.StartMm.Y, reference.EndMm.X - reference.StartMm.X);
    }
}
