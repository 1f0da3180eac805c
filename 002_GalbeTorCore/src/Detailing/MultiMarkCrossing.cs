/*
 * Finds where a directed segment from start to end first meets either a single segment or the
 * convex hull of a set of points. StirrupEnvelope builds that hull and calls Segment on each hull
 * edge. Both methods return null when nothing is met.
 */
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Deterministic placement geometry for visually distinct mark regions that
/// represent the same set of concrete bars.
/// </summary>
public static class MultiMarkCrossing
{
    /// <summary>
    /// Twice the signed area of triangle a, b, c. It is positive when c lies to the left of the
    /// direction from a to b.
    /// </summary>
    private static double Cross(Point2 a, Point2 b, Point2 c)
        => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    /// <summary>
    /// t is the position along start-end and u the position along a-b, both from 0 to 1. Ends
    /// within 1e-9 still count, and t is then clamped.
    /// </summary>
    public static Point2? Segment(Point2 start, Point2 end, Point2 a, Point2 b)
    {
        double dx = end.X - start.X, dy = end.Y - start.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 1e-9) return null;
        double sx = b.X - a.X, sy = b.Y - a.Y;
        double segmentLength = Math.Sqrt(sx * sx + sy * sy);
        double cross = dx * sy - dy * sx;
        // Because segmentLength is floored at 1, a point given as a==b falls through to the
        // collinear branch below.
        if (Math.Abs(cross) > 1e-10 * length * Math.Max(segmentLength, 1.0))
        {
            double rx = a.X - start.X, ry = a.Y - start.Y;
            double t = (rx * sy - ry * sx) / cross;
            double u = (rx * dy - ry * dx) / cross;
            if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) return null;
            t = Math.Clamp(t, 0.0, 1.0);
            return new Point2(start.X + t * dx, start.Y + t * dy);
        }
        if (Math.Abs(Cross(start, end, a)) / length > 1e-5) return null;
        // Parallel case: a and b are projected onto start-end. For start (0,0), end (10,0), a
        // (4,0), b (20,0), t0=0.4 and t1=2, so the overlap is [0.4,1] and the result is (4,0).
        double t0 = ((a.X - start.X) * dx + (a.Y - start.Y) * dy) / (length * length);
        double t1 = ((b.X - start.X) * dx + (b.Y - start.Y) * dy) / (length * length);
        double x0 = Math.Max(0.0, Math.Min(t0, t1));
        double x1 = Math.Min(1.0, Math.Max(t0, t1));
        return x0 <= x1 + 1e-9 ? new Point2(start.X + x0 * dx, start.Y + x0 * dy) : null;
    }

    public static Point2? StirrupEnvelope(Point2 start, Point2 end, IEnumerable<Point2> memberEndpoints)
    {
        var points = memberEndpoints.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        if (points.Length == 0) return null;
        if (points.Length == 1) return Segment(start, end, points[0], points[0]);
        var hull = new List<Point2>();
        foreach (var p in points)
        {
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        int lower = hull.Count;
        for (int i = points.Length - 2; i >= 0; i--)
        {
            var p = points[i];
            while (hull.Count > lower && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        // The last point repeats the first, so it is removed.
        hull.RemoveAt(hull.Count - 1);
        // start lying left of or on every edge means it is inside the hull, so it is returned
        // itself.
        if (hull.Count >= 3 && Enumerable.Range(0, hull.Count).All(i => Cross(hull[i], hull[(i + 1) % hull.Count], start) >= -1e-7))
            return start;
        var hits = Enumerable.Range(0, hull.Count)
            .Select(i => Segment(start, end, hull[i], hull[(i + 1) % hull.Count]))
            .Where(p => p is not null)
            .Select(p => p!.Value)
            .ToArray();
        // The edge hit nearest to start is returned.
        return hits.Length == 0 ? null : hits.OrderBy(p => p.DistanceTo(start)).First();
    }
}
