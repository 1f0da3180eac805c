/*
 * Describes a tapered zone by bottom and top offsets across an axis at its start and end, turns it
 * into a four-corner world outline, and rebuilds it from a drawn quadrilateral. At maps local x
 * along a StirrupDistribution axis and y to its left into world coordinates, and Contour uses it
 * for the corners. FromContour requires a convex quadrilateral with two parallel sides and runs
 * the axis across them. ProjectFourthCorner keeps a fourth corner on the line through the third
 * that is parallel to the first side.
 */
using xa;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public sealed record TrapezoidalProfile
{
    public double FirstBottomMm { get; init; }
    public double FirstTopMm { get; init; } = 2_000;
    public double LastBottomMm { get; init; }
    public double LastTopMm { get; init; } = 4_000;
    public double CoverMm { get; init; } = 30;
    public int SegmentIndex { get; init; }

    /// <summary>
    /// Each offset must be finite and within ten million in magnitude, the axis at least 1 long,
    /// each end at least 1 wide, cover between 0 and 500, and the segment index non-negative.
    /// </summary>
    public void Validate(double length)
    {
        foreach (double m in new[]
                 {
                     FirstBottomMm, FirstTopMm, LastBottomMm, LastTopMm
                 })

            if (!double.IsFinite(m) || Math.Abs(m) > 10_000_000)
                throw new ArgumentException(akx.VU());

        if (!double.IsFinite(length) || length < 1
            || FirstTopMm - FirstBottomMm < 1
            || LastTopMm - LastBottomMm < 1)

            throw new ArgumentException(akx.Vu());

        if (!double.IsFinite(CoverMm) || CoverMm is < 0 or > 500
            || SegmentIndex < 0)

            throw new ArgumentException(akx.VV());
    }

    public IReadOnlyList<Point2> Contour(StirrupDistribution plan)
    {
        // Validation runs first, so At never divides by a length below 1.
        Validate(plan.LengthMm);

        return
        [
            At(plan, 0, FirstBottomMm),
            At(plan, plan.LengthMm, LastBottomMm),
            At(plan, plan.LengthMm, LastTopMm),
            At(plan, 0, FirstTopMm)
        ];
    }

    /// <summary>
    /// Example: start (0,0), end (20,0), x=5, y=3 gives unit (1,0) and point (5,3); positive y lies
    /// to the left of the direction of travel.
    /// </summary>
    public static Point2 At(StirrupDistribution plan, double x, double y)
    {
        double ux = (plan.EndMm.X - plan.StartMm.X) / plan.LengthMm;
        double uy = (plan.EndMm.Y - plan.StartMm.Y) / plan.LengthMm;

        return new Point2(
            plan.StartMm.X + ux * x - uy * y,
            plan.StartMm.Y + uy * x + ux * y
        );
    }

    /// <summary>
    /// Example: a=(0,0), b=(10,0), c=(10,5), cursor (3,8) gives along=-7 and result (3,5).
    /// </summary>
    public static Point2 ProjectFourthCorner(
        IReadOnlyList<Point2> firstThree,
        Point2 cursor)
    {
        if (firstThree.Count != 3
            || firstThree.Append(cursor).Any(p =>
                !double.IsFinite(p.X) || !double.IsFinite(p.Y)))

            throw new ArgumentException(akx.Vv());

        var a = firstThree[0];
        var b = firstThree[1];
        var c = firstThree[2];
        double width = a.DistanceTo(b);

        if (width < 1)
            throw new ArgumentException(akx.VW());

        double ux = (b.X - a.X) / width;
        double uy = (b.Y - a.Y) / width;
        double along =
            (cursor.X - c.X) * ux +
            (cursor.Y - c.Y) * uy;

        return new Point2(
            c.X + along * ux,
            c.Y + along * uy
        );
    }

    public static (StirrupDistribution Main, TrapezoidalProfile Taper)
        FromContour(
            IReadOnlyList<Point2> points,
            int firstEdge)
    {
        if (points.Count != 4
            || firstEdge is < 0 or > 3
            || points.Any(p =>
                !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
        {
            throw new ArgumentException(akx.Vw());
        }

        // Cross product of the edge leaving vertex i and the next edge, i.e. the turn at vertex
        // i+1.
        double JoinTurn(int i) => (points[(i + 1) % 4].X - points[i].X)
                                     * (points[(i + 2) % 4].Y - points[(i + 1) % 4].Y)
                                   - (points[(i + 1) % 4].Y - points[i].Y)
                                     * (points[(i + 2) % 4].X - points[(i + 1) % 4].X);

        double[] turns = Enumerable.Range(0, 4)
            .Select(JoinTurn).ToArray();

        // A zero or mixed-sign turn means the shape is degenerate or not convex.
        if (turns.Any(t => Math.Abs(t) < 1e-6)
            || turns.Any(t => Math.Sign(t) !=
                               Math.Sign(turns[0])))

            throw new ArgumentException(akx.VX());

        Point2 a = points[firstEdge];
        Point2 b = points[(firstEdge + 1) % 4];
        Point2 c = points[(firstEdge + 2) % 4];
        Point2 d = points[(firstEdge + 3) % 4];
        double baseLength = a.DistanceTo(b);
        double opposite = c.DistanceTo(d);

        if (baseLength < 1 || opposite < 1)
            throw new ArgumentException(akx.Vx());

        double vx = (b.X - a.X) / baseLength,
               vy = (b.Y - a.Y) / baseLength;

        double nx = vy, ny = -vx;

        // Edge cd must have no component along the normal of ab, so the two sides are parallel.
        if (Math.Abs((d.X - c.X) * nx + (d.Y - c.Y) * ny)
            > Math.Max(1e-5, opposite * 1e-8))

            throw new ArgumentException(akx.VY());

        double width = (c.X - a.X) * nx + (c.Y - a.Y) * ny;

        // Flipping the normal makes the axis run from ab towards cd with a positive width.
        if (width < 0)
        {
            nx = -nx; ny = -ny; width = -width;
        }

        // Rebuilds the across-axis direction as the left perpendicular of the new axis, matching
        // At.
        vx = -ny;
        vy = nx;

        double JoinOffset(Point2 p) =>
            (p.X - a.X) * vx + (p.Y - a.Y) * vy;

        // Example: a=(0,0), b=(0,10), c=(20,12), d=(20,-2) gives offsets 0, 10, -2, 12 and an axis
        // from (0,0) to (20,0). Cover and segment index keep their defaults, and the same instance
        // also becomes the distribution's Taper.
        var profile = new TrapezoidalProfile
        {
            FirstBottomMm = Math.Min(0, JoinOffset(b)),
            FirstTopMm = Math.Max(0, JoinOffset(b)),
            LastBottomMm = Math.Min(JoinOffset(c), JoinOffset(d)),
            LastTopMm = Math.Max(JoinOffset(c), JoinOffset(d))
        };

        profile.Validate(width);

        return (
            new StirrupDistribution
            {
                StartMm = a,
                EndMm = new Point2(
                    a.X + nx * width,
                    a.Y + ny * width),
                Taper = profile
            },
            profile
        );
    }
}
