/*
 * Finds the circle through a start, a via and an end point and returns it as an arc segment. The
 * arc runs from start to end and turns in the direction that passes through via. Collinear or
 * coincident points throw instead of producing a huge or undefined center.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public static class BarThreePointArc
{
    public static BarPathSegment Create(Point2 start, Point2 via, Point2 end)
    {
        // This is the cross product of (via − start) and (end − start). Its sign gives the turning
        // direction, and a value near zero means the points are collinear.
        var numerator = (via.X - start.X) * (end.Y - start.Y) -
            (via.Y - start.Y) * (end.X - start.X);
        // The tolerance is scaled by the larger squared distance, so the collinearity test does
        // not depend on the units or the size of the arc.
        var scale = Math.Max(
            (via.X - start.X) * (via.X - start.X) + (via.Y - start.Y) * (via.Y - start.Y),
            (end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y));
        if (!double.IsFinite(numerator) || !double.IsFinite(scale) ||
            scale < 1e-10 || Math.Abs(numerator) <= scale * 1e-10)
        {
            throw new ArgumentException("Three bar points must define a unique centerline arc.");
        }

        var viaD = (via.X - start.X) * (via.X - start.X) + (via.Y - start.Y) * (via.Y - start.Y);
        var endD = (end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y);
        // This is the circumcenter measured from start. For example, (0,0), (1,1), (2,0) give
        // numerator = −2, viaD = 2 and endD = 4, so the center is (1,0). The negative sign makes
        // the arc clockwise.
        var centerX = start.X + (viaD * (end.Y - start.Y) - endD * (via.Y - start.Y)) / (2.0 * numerator);
        var centerY = start.Y + ((via.X - start.X) * endD - (end.X - start.X) * viaD) / (2.0 * numerator);
        var segment = new BarPathSegment
        {
            Kind = BarPathSegmentKind.Arc,
            StartMm = start,
            EndMm = end,
            CenterMm = new Point2(centerX, centerY),
            CounterClockwise = numerator > 0,
        };
        segment.Validate();
        return segment;
    }
}
