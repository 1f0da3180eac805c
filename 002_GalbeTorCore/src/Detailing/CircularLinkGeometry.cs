/*
 * Checks and lays out circular links inside a stirrup's rectangular envelope. ValidateEnvelope
 * samples each segment of a bent bar path at its endpoints and, for arcs, at the point farthest
 * from the envelope centre. It rejects the path if any sample leaves the circle of radius (width −
 * diameter)/2, or if a long path's first and last straight laps come closer than one diameter.
 * GuidePoints places rings of evenly spaced points on concentric circles and rotates them into
 * world coordinates using the link's placement. It scans start angles until every point clears the
 * link segments and the other points. Distance, Positive and Cross are the geometric helpers
 * behind these checks.
 */
using GalbeTor.Geometry;
using GalbeTor.Core.Persistence;
namespace GalbeTor.Core.Detailing;

public static class CircularLinkGeometry
{
    private const double RightAngle = Math.PI / 2;
    private const double Tau = Math.PI * 2;

    /// <summary>
    /// Along a straight segment, distance from the centre is largest at an endpoint, so endpoints
    /// are enough. An arc can bulge further out between its ends, which is why it gets an extra
    /// sample.
    /// </summary>
    public static void ValidateEnvelope(StirrupShapeParameters shape, double diameter, IReadOnlyList<BarPathSegment> path)
    {
        shape.Validate();
        // Only paths of five or more segments that start and end with lines are checked for lap
        // spacing.
        if (path.Count >= 5 && path[0].Kind == BarPathSegmentKinds.Line && path[^1].Kind == BarPathSegmentKinds.Line
            && Distance(path[0], path[^1]) < diameter - 1e-5)
            throw new ArgumentException("A bent bar link's outer turning diameter cannot exceed its opposite lap width.");
        var center = new Point2(shape.WidthMm / 2, shape.HeightMm / 2);
        // Bar centres must stay within this radius so that the bar's outer face stays within half
        // the envelope width.
        var limit = (shape.WidthMm - diameter) / 2;
        foreach (var segment in path)
        {
            var samples = new List<Point2> { segment.StartMm, segment.EndMm };
            if (segment.Kind == BarPathSegmentKinds.Arc)
            {
                var m = segment.CenterMm!.Value;
                var radius = m.DistanceTo(segment.StartMm);
                var start = Math.Atan2(segment.StartMm.Y - m.Y, segment.StartMm.X - m.X);
                var end = Math.Atan2(segment.EndMm.Y - m.Y, segment.EndMm.X - m.X);
                var total = segment.CounterClockwise ? Positive(end - start) : Positive(start - end);
                // The arc point farthest from the envelope centre lies on the ray from that centre
                // through the arc centre, at angle axis.
                var axis = Math.Atan2(m.Y - center.Y, m.X - center.X);
                // Both sweeps are measured from the start in the arc's own direction and wrapped
                // to [0, 2π). The farthest point is sampled only if it lies within the arc.
                // Example: a counter-clockwise arc from 0 to π/2 with axis π/4 gives middle π/4 ≤
                // total π/2, so the point is added.
                var middle = segment.CounterClockwise ? Positive(axis - start) : Positive(start - axis);
                if (middle <= total + 1e-8)
                    samples.Add(new(m.X + radius * Math.Cos(axis), m.Y + radius * Math.Sin(axis)));
            }
            if (samples.Any(p => p.DistanceTo(center) > limit + 1e-5))
                throw new ArgumentException("A bent bar link's outer turning diameter extends outside the stirrup envelope.");
        }
    }

    /// <summary>
    /// Guide origins for a supplementary column circular link.
    /// </summary>
    public static IReadOnlyList<Point2> GuidePoints(
        BarCurveDocument link, double barDiameter, int rings, int count,
        double ringSpacing, double extraClearance, double minimumClear)
    {
        link.Validate();
        var shape = link.StirrupShape;
        if (shape?.Shape != StirrupShapes.HTie)
            throw new ArgumentException("A column link requires an H-tie envelope.");
        if (!double.IsFinite(barDiameter) || barDiameter <= 0 || barDiameter > 100
            || rings is < 1 or > 8 || count is < 1 or > 40
            || !double.IsFinite(ringSpacing) || ringSpacing <= 0
            || !double.IsFinite(extraClearance) || extraClearance < 0
            || !double.IsFinite(minimumClear) || minimumClear < 0)
            throw new ArgumentException("The link guide parameters are outside their safe range.");
        var path = BarEndHookEditor.Read(link).Body;
        if (!StirrupShapeFactory.TryPlacement(shape, link.DiameterMm, path, out var offset, out var angle))
            throw new ArgumentException("The bent bar is outside its hosting stirrup envelope.");
        // Radius of the outermost ring in the envelope's local frame: half the width minus the
        // link diameter, half a guided bar diameter and the extra clearance.
        var outer = shape.WidthMm / 2 - link.DiameterMm - barDiameter / 2 - extraClearance;
        // The innermost ring radius must stay positive. Example: outer 100 with three rings spaced
        // 40 apart leaves 20.
        if (outer - (rings - 1) * ringSpacing <= 0)
            throw new ArgumentException("The link ring pattern would overlap its centerline or host bar.");
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        // Rotates a local point by the placement angle, then shifts it by the placement offset.
        Point2 World(Point2 p) => new(offset.X + p.X * c - p.Y * s, offset.Y + p.X * s + p.Y * c);
        var clearance = (link.DiameterMm + barDiameter) / 2 + extraClearance;
        const int angleSteps = 180;
        for (var firstStep = 0; firstStep < angleSteps; firstStep++)
        {
            // The 180 trial start angles divide one angular pitch of 2π/count, starting from the
            // top (π/2). With 8 points per ring, each step is 0.25°.
            var first = RightAngle + firstStep * Tau / (count * angleSteps);
            var points = new List<Point2>();
            var feasible = true;
            for (var ring = 0; ring < rings && feasible; ring++)
            {
                for (var index = 0; index < count; index++)
                {
                    // Each index uses the same angle in every ring, so the rings are radially
                    // aligned.
                    var theta = first + index * Tau / count;
                    var local = outer - ring * ringSpacing;
                    var point = World(new(
                        shape.WidthMm / 2 + local * Math.Cos(theta),
                        shape.HeightMm / 2 + local * Math.Sin(theta)));
                    // A point fails if it is closer than clearance to any link segment, or closer
                    // than one bar diameter plus minimumClear to a point already placed in this
                    // attempt. The first failure abandons the whole start angle.
                    if (link.Segments.Any(segment => StirrupSectionGuides.Distance(point, segment) < clearance - 1e-6)
                        || points.Any(other => other.DistanceTo(point) < barDiameter + minimumClear - 1e-6))
                    {
                        feasible = false;
                        break;
                    }
                    points.Add(point);
                }
            }
            // Returns the first clear layout, with the outermost ring first.
            if (feasible)
                return points;
        }
        throw new ArgumentException("No evenly offset W0 direction is clear of the host tie and existing column bars.");
    }

    /// <summary>
    /// Returns 0 when the two segments cross. Otherwise returns the smallest of the four distances,
    /// as measured by StirrupSectionGuides.Distance, from each endpoint to the other segment.
    /// </summary>
    private static double Distance(BarPathSegment a, BarPathSegment b)
    {
        var pa = a.StartMm;
        var pb = a.EndMm;
        var pc = b.StartMm;
        var pd = b.EndMm;
        var rX = pb.X - pa.X;
        var rY = pb.Y - pa.Y;
        var sX = pd.X - pc.X;
        var sY = pd.Y - pc.Y;
        var denominator = Cross(rX, rY, sX, sY);
        // Near-parallel segments skip the crossing test and fall through to the endpoint
        // distances.
        if (Math.Abs(denominator) > 1e-10)
        {
            var cX = pc.X - pa.X;
            var cY = pc.Y - pa.Y;
            // u is the parameter along a and t the parameter along b. When both lie within [0, 1],
            // the crossing point is on both segments.
            var u = Cross(cX, cY, sX, sY) / denominator;
            var t = Cross(cX, cY, rX, rY) / denominator;
            if (t is >= 0 and <= 1 && u is >= 0 and <= 1) return 0;
        }
        return Math.Min(Math.Min(StirrupSectionGuides.Distance(pa, b), StirrupSectionGuides.Distance(pb, b)),
            Math.Min(StirrupSectionGuides.Distance(pc, a), StirrupSectionGuides.Distance(pd, a)));
    }
    /// <summary>
    /// Wraps an angle into [0, 2π). C#'s % keeps the sign of the dividend, so −π/2 becomes 3π/2.
    /// </summary>
    private static double Positive(double angle)
    {
        angle %= Tau;
        return angle < 0 ? angle + Tau : angle;
    }
    internal static double Cross(double ax, double ay, double bx, double by) => ax * by - ay * bx;
}
