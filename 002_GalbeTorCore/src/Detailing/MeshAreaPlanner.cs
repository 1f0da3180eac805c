/*
 * Builds the usable region of a slab boundary (the outer ring minus openings, shrunk by a cover
 * margin and optionally cut to a zone mask) and covers it with a grid of overlapping rectangular
 * welded-mesh panels. Plan validates the inputs and takes the usable region from UsableRegion. For
 * each candidate angle it rotates that region into panel axes, tries grid phase offsets and clips
 * every panel rectangle to the region. It keeps the layout with the fewest panels, then checks the
 * chosen panels really cover the region. Wires later turns a chosen panel's cut rings into wire
 * segments by scanline crossings.
 */
namespace GalbeTor.Core.Detailing;

using Clipper2Lib;
using GalbeTor.Geometry;

/// <summary>Places overlapping rectangular mesh panels over a boundary with safety margin and laps.</summary>
public static class MeshAreaPlanner
{
    /// <summary>
    /// Number of decimal places Clipper2 keeps on every operation here, so coordinates are held to
    /// 0.001 mm.
    /// </summary>
    private const int Precision = 3;
    /// <summary>Tolerance used when sizing the panel grid and checking installed coverage.</summary>
    public const double ClippingToleranceMm = 0.002;
    /// <summary>Display modes of slab reinforcement: every bar, representative bars, or one representative bar.</summary>
    public const string DisplayFullMesh = "FullMesh", DisplayRepresentative = "Representative", DisplayRepresentativeSingle = "RepresentativeSingle";

    /// <summary>Maximum panels per candidate grid; larger grids are skipped.</summary>
    public const int MaximumPanels = 2_500;

    /// <summary>
    /// Rotates counterclockwise about the origin. For example, (1, 0) at 90 degrees gives about (0,
    /// 1).
    /// </summary>
    public static Point2 Rotate(Point2 p, double degrees)
    {
        double a = degrees * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a);
        return new(p.X * c - p.Y * s, p.X * s + p.Y * c);
    }

    private static PathsD ToPaths(IEnumerable<Point2[]> rings) =>
        new(rings.Select(r => new PathD(r.Select(p => new PointD(p.X, p.Y)))));
    private static Point2[][] ToRings(PathsD paths) => [.. paths.Select(r => r.Select(p => new Point2(p.x, p.y)).ToArray())];
    /// <summary>
    /// Clipper.Area adds the signed areas of all paths, so holes wound against their outer ring
    /// reduce the total. The absolute value removes any dependence on the overall winding.
    /// </summary>
    private static double AbsArea(PathsD paths) => Math.Abs(Clipper.Area(paths));

    /// <summary>Validates one opening ring.</summary>
    /// <param name="ring">Closed opening ring in current boundary coordinates.</param>
    /// <exception cref="ArgumentException">Ring is unsafe or far too large.</exception>
    public static void ValidateOpening(Point2[] ring) => ValidateRing(ring);

    /// <summary>Applies one corner-preserving Clipper inset to the usable boundary region.</summary>
    /// <exception cref="ArgumentException">Inset is non-finite or outside 0..10000 mm, the outer boundary is invalid, or the inset consumes the area.</exception>
    public static Point2[][] InsetRegion(MeshBoundary boundary, double insetMm)
    {
        // These null checks must run before UsableRegion, because that method dereferences Outer
        // and Holes without checking them.
        ArgumentNullException.ThrowIfNull(boundary);
        if (boundary.Outer is null || boundary.Holes is null ||
            boundary.Holes.Any(r => r is null) || !double.IsFinite(insetMm) || insetMm is < 0 or > 10000)
            throw new ArgumentException("Inset lies outside 0..10000 mm.");
        return ToRings(UsableRegion(boundary, insetMm));
    }

    /// <summary>Adds an opening to the boundary's holes without changing the outer ring.</summary>
    /// <exception cref="ArgumentException">Invalid opening or resulting boundary.</exception>
    public static MeshBoundary AddOpening(MeshBoundary boundary, Point2[] opening)
    {
        // Runs full validation on the current boundary first, so an already invalid boundary
        // throws before anything is merged.
        UsableRegion(boundary, 0);
        // Only the part of the opening inside the outer ring counts. An opening that hangs over
        // the edge is trimmed rather than rejected.
        PathsD clipped = Clipper.Intersect(ValidateRing(opening), ValidateRing(boundary.Outer), FillRule.NonZero, Precision);
        PathsD existing = [];
        foreach (var h in boundary.Holes) existing.AddRange(ValidateRing(h));
        // If the opening adds no more than 0.1 mm² beyond the existing holes, the same boundary
        // instance is returned unchanged.
        if (AbsArea(Clipper.Difference(clipped, existing, FillRule.NonZero, Precision)) <= .1) return boundary;
        // Overlapping or touching openings are merged into single hole rings.
        PathsD holes = Clipper.Union(existing, clipped, FillRule.NonZero, Precision);
        // Union output marks inner rings with negative area. This happens, for example, when
        // openings together enclose an island of slab, which a hole list cannot represent.
        if (holes.Any(r => Clipper.Area(r) < 0)) throw new ArgumentException("The resulting opening is invalid.");
        Point2[][] h2 = ToRings(holes);
        MeshBoundary result = boundary with { Holes = h2 };
        // Validates the merged boundary again, so a hole that now breaks the ring or containment
        // rules throws instead of being returned.
        UsableRegion(result, 0);
        return result;
    }

    /// <summary>
    /// Accepts 3 to 2048 finite points within ±1e8 mm. Consecutive points, including the closing
    /// pair, must be at least 0.001 mm apart, and the area must be at least 1 mm². The pairwise
    /// edge test is quadratic in the point count.
    /// </summary>
    private static PathsD ValidateRing(Point2[] ring)
    {
        if (ring.Length is < 3 or > 2048 || ring.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) ||
            Math.Abs(p.X) > 1e8 || Math.Abs(p.Y) > 1e8)) throw new ArgumentException("The opening ring is invalid.");
        for (int i = 0; i < ring.Length; i++)
        {
            Point2 p1 = ring[i], p2 = ring[(i + 1) % ring.Length];
            if (p1.DistanceTo(p2) < .001) throw new ArgumentException("Duplicate or near-duplicate opening points are unsupported.");
            // Starting at i + 2 skips the edge that shares point i + 1 with edge i.
            for (int j = i + 2; j < ring.Length; j++)
            {
                // The last edge and the first edge share ring[0], so they are also adjacent and
                // are skipped.
                if (i == 0 && j == ring.Length - 1) continue;
                Point2 p3 = ring[j], p4 = ring[(j + 1) % ring.Length];
                // A proper crossing means each edge's endpoints lie strictly on opposite sides of
                // the other edge. The IsOnSegment calls also reject touching and collinear
                // overlaps.
                if (Cross(p1, p2, p3) * Cross(p1, p2, p4) < 0 && Cross(p3, p4, p1) * Cross(p3, p4, p2) < 0 ||
                    IsOnSegment(p1, p2, p3) || IsOnSegment(p1, p2, p4) || IsOnSegment(p3, p4, p1) || IsOnSegment(p3, p4, p2))
                    throw new ArgumentException("Opening edges must not intersect or touch.");
            }
        }
        PathsD r = ToPaths([ring]);
        if (AbsArea(r) < 1) throw new ArgumentException("The opening area is zero.");
        // A union with an empty set returns the ring in Clipper's normalized orientation and form.
        return Clipper.Union(r, [], FillRule.EvenOdd, Precision);
    }

    private static PathsD UsableRegion(MeshBoundary boundary, double insetMm)
    {
        // Caps the boundary at 100 holes and 10,000 vertices in total before any Clipper work is
        // done.
        if (boundary.Holes.Length > 100 || boundary.Outer.Length + boundary.Holes.Sum(r => r.Length) > 10000)
            throw new ArgumentException("The detailed boundary is too large.");
        PathsD o = ValidateRing(boundary.Outer);
        PathsD h = [], validatedHoles = [];
        foreach (Point2[] r in boundary.Holes)
        {
            PathsD p = ValidateRing(r);
            // Each hole may stick out of the outer ring, or overlap an earlier hole, by at most
            // 0.1 mm² of area.
            if (AbsArea(Clipper.Difference(p, o, FillRule.EvenOdd, Precision)) > .1 ||
                AbsArea(Clipper.Intersect(p, validatedHoles, FillRule.EvenOdd, Precision)) > .1)
                throw new ArgumentException("Openings must be strictly inside without overlap.");
            validatedHoles.AddRange(p);
        }
        h = Clipper.Difference(o, validatedHoles, FillRule.EvenOdd, Precision);
        // A negative offset shrinks the region inward. Miter joins with limit 2 keep corners
        // square instead of rounding them.
        if (insetMm > 0) h = Clipper.InflatePaths(h, -insetMm, JoinType.Miter, EndType.Polygon, 2, Precision);
        if (boundary.ZoneMask is not null) h = Clipper.Intersect(h, ValidateRing(boundary.ZoneMask), FillRule.NonZero, Precision);
        // The 1 mm² floor also catches a mask or margin that leaves only slivers.
        if (AbsArea(h) < 1) throw new ArgumentException("The safety margin consumes the entire boundary.");
        return h;
    }

    public static MeshLayout Plan(
        MeshBoundary boundary,
        WeldedMeshProduct product,
        MeshAreaOptions options,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(boundary);
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(options);
        if (boundary.Outer is null || boundary.Holes is null || boundary.Holes.Any(r => r is null))
            throw new ArgumentException("Boundary rings are missing.");
        cancellation.ThrowIfCancellationRequested();
        product.Validate();
        // SingleSheet returns before the lap and margin checks, because it requires all of those
        // options to be zero.
        if (options.SingleSheet) return PlanSingleSheet(boundary, product, options);
        if (options.ReferenceInputs is { } sectionInputs)
        {
            // Manual laps may not fall below the calculated minimum laps.
            MeshLapRules2004.Result lap = MeshLapRules2004.Calculate(
                product, sectionInputs, options.DetailingLimits ?? new());
            // Each manual lap must be at least the minimum from MeshLapRules2004. Without
            // ReferenceInputs no minimum is checked.
            if (options.LapXmm < lap.LapXmm || options.LapYmm < lap.LapYmm)
                throw new ArgumentException("Manual lap is below the SP 10.2.7 minimum.");
        }
        // Each lap must be smaller than the panel size in its direction, so the grid step computed
        // below stays positive.
        if (options.CoverMm < 0 || options.LapXmm <= 0 || options.LapYmm <= 0 ||
            options.LapXmm >= product.LengthMm || options.LapYmm >= product.WidthMm ||
            string.IsNullOrWhiteSpace(options.LapBasis) || new[] { options.CoverMm, options.LapXmm, options.LapYmm, options.AngleDegrees }.Any(v => !double.IsFinite(v)))
            throw new ArgumentException("Safety margin, lap, and angle must be finite and plausible.");
        PathsD opening = UsableRegion(boundary, options.CoverMm);
        MeshLayout? best = null;
        int visited = 0;
        // Optimized runs also try quarter-step phase offsets of the panel grid.
        double[] offsets = options.Optimize ? [0, .25, .5, .75] : [0];
        foreach (double angle in CandidateAngles(boundary, options))
        {
            // Rotating by the negative angle makes the panels axis-aligned in this frame. Rounding
            // to 3 decimals matches Precision.
            PathsD rotated = ToPaths(ToRings(opening).Select(r => r.Select(p => { Point2 q = Rotate(p, -angle); return new Point2(Math.Round(q.X, 3), Math.Round(q.Y, 3)); }).ToArray()));
            PointD[] pts = [.. rotated.SelectMany(p => p)];
            double minX = pts.Min(p => p.x), minY = pts.Min(p => p.y), maxX = pts.Max(p => p.x), maxY = pts.Max(p => p.y);
            double stepX = product.LengthMm - options.LapXmm, stepY = product.WidthMm - options.LapYmm;
            foreach (double xOff in offsets) foreach (double yOff in offsets)
            {
            cancellation.ThrowIfCancellationRequested();
            double ox = minX - xOff * stepX, oy = minY - yOff * stepY;
            // Adds panels until the last one reaches maxX within tolerance. For example, with minX
            // 0, maxX 12000, length 6000, lap 300 and offset 0, the step is 5700 and (12000 − 6000
            // − 0.002) / 5700 = 1.05. That rounds up to 2, plus 1 gives 3 panels, reaching 17400.
            // A region narrower than one panel gives a count of 1.
            double nx = Math.Max(1, Math.Ceiling((maxX - ox - product.LengthMm - ClippingToleranceMm) / stepX) + 1);
            double ny = Math.Max(1, Math.Ceiling((maxY - oy - product.WidthMm - ClippingToleranceMm) / stepY) + 1);
            // Skipped grids never become candidates. If every grid is skipped, best stays null and
            // the check after the loops throws.
            if (nx * ny > MaximumPanels) continue;
            var panels = new List<MeshPanel>();
            double covered = 0;
            for (int iy = 0; iy < ny; iy++) for (int ix = 0; ix < nx; ix++)
            {
                cancellation.ThrowIfCancellationRequested();
                double x = ox + ix * stepX, y = oy + iy * stepY;
                var clipped = Clipper.RectClip(new(x, y, x + product.LengthMm, y + product.WidthMm), rotated, Precision);
                // RectClip can return fragments; the union merges them into normalized rings.
                clipped = Clipper.Union(clipped, [], FillRule.NonZero, Precision);
                double area = AbsArea(clipped);
                // Pieces under 0.01 mm² are dropped. Panel numbers follow panels.Count, so they
                // run 1, 2, 3 and so on without gaps.
                if (area < .01) continue;
                panels.Add(new(panels.Count + 1, new(x, y), ToRings(clipped), area));
                covered += area;
            }
            visited++;
            var candidate = new MeshLayout(angle, xOff, yOff, ToRings(rotated), panels, AbsArea(rotated), covered,
                panels.Count * product.LengthMm * product.WidthMm, 0, visited);
            // Fewer panels always wins. With equal counts, the candidate must have more than 0.1
            // mm² less covered area than the best's InstalledAreaMm2, so near-ties keep the
            // earlier candidate.
            if (best is null || panels.Count < best.Panels.Count ||
                panels.Count == best.Panels.Count && covered < best.InstalledAreaMm2 - .1) best = candidate;
            }
        }
        if (best is null or { Panels.Count: 0 }) throw new ArgumentException("No mesh panels fit the reduced area.");
        PathsD installed = Clipper.Union(ToPaths(best.Panels.SelectMany(p => p.CutRingsMm)), [], FillRule.NonZero, Precision);
        // The area of the covered region outside the union of the cut pieces is reported as
        // UncoveredAreaMm2.
        double missing = AbsArea(Clipper.Difference(ToPaths(best.CoveredRingsMm), installed, FillRule.NonZero, Precision));
        // Grow the installed union by the clipping tolerance and allow only a
        // 1 mm^2 numerical union seam; reject real cover loss.
        const double UnionNumericalToleranceMm2 = 1;
        // The check uses the installed union grown by ClippingToleranceMm, so hairline seams
        // between neighbouring cuts are not counted as lost cover.
        PathsD reused = Clipper.InflatePaths(installed, ClippingToleranceMm,
            JoinType.Miter, EndType.Polygon, 2, Precision);
        double lost = AbsArea(Clipper.Difference(ToPaths(best.CoveredRingsMm), reused, FillRule.NonZero, Precision));
        if (lost > UnionNumericalToleranceMm2)
            throw new InvalidOperationException($"Installed meshes leave a {lost:0.#} mm² unreinforced gap.");
        var result = best with { UncoveredAreaMm2 = missing, Candidates = visited };
        if (options.ReuseCutoffs)
        {
            // The cutting plan's purchased area replaces the full-panel area computed for the
            // layout.
            var plan = MeshCuttingPlanner.Plan(result, product, cancellation, true);
            result = result with { CuttingPlan = plan, PurchasedAreaMm2 = plan.PurchasedAreaMm2 };
        }
        return result;
    }

    /// <summary>Candidate angles: owner angle, its quarter turn, fixed diagonals, and the longest boundary edge directions.</summary>
    private static IReadOnlyList<double> CandidateAngles(MeshBoundary boundary, MeshAreaOptions options)
    {
        // Without both Optimize and AutoOrientation, only the requested angle is tried. The angle
        // plus 90 degrees is added when Optimize and AllowQuarterTurn are both set.
        if (!options.Optimize || !options.AutoOrientation)
            return options.Optimize && options.AllowQuarterTurn ? [options.AngleDegrees, options.AngleDegrees + 90] : [options.AngleDegrees];
        var angles = new List<double>();
        var keys = new HashSet<double>();
        void AddAngle(double angle)
        {
            // Angles are folded into the range 0 to 180, so those differing by 180 share a key and
            // only the first is kept. For example, −30 gives 150 and 210 gives 30.
            double key = Math.Round(((angle % 180) + 180) % 180, 6);
            // Rounding can turn a value just below 180 into exactly 180, which is the same
            // direction as 0.
            if (key == 180) key = 0;
            if (keys.Add(key)) angles.Add(angle);
        }
        AddAngle(options.AngleDegrees);
        AddAngle(options.AngleDegrees + 90);
        foreach (double baseAngle in new double[] { 0, 45, 90, 135 }) AddAngle(baseAngle);
        // Tries the directions of the eight longest outer edges, each with its perpendicular, in
        // addition to the fixed angles.
        foreach (var edge in boundary.Outer.Select((p, i) => (p, next: boundary.Outer[(i + 1) % boundary.Outer.Length]))
            .OrderByDescending(e => e.p.DistanceTo(e.next)).Take(8))
        {
            // Adding 180 before the remainder maps the atan2 result from −180..180 into 0..180.
            double angle = (Math.Atan2(edge.next.Y - edge.p.Y, edge.next.X - edge.p.X) * 180 / Math.PI + 180) % 180;
            AddAngle(angle);
            AddAngle((angle + 90) % 180);
        }
        return angles;
    }

    /// <summary>
    /// The sheet sits at (0, 0) with the product's size in boundary coordinates, with no rotation.
    /// The boundary must already lie inside that rectangle.
    /// </summary>
    private static MeshLayout PlanSingleSheet(MeshBoundary boundary, WeldedMeshProduct product, MeshAreaOptions options)
    {
        // This branch intentionally ignores tiling/auto-orientation fields entirely.
        // Reject them so an impossible request cannot be mistaken for an optimized layout.
        if (options.CoverMm != 0 || options.LapXmm != 0 || options.LapYmm != 0 || options.AngleDegrees != 0 ||
            options.Optimize || options.AllowQuarterTurn || options.AutoOrientation || options.ReferenceInputs is not null)
            throw new ArgumentException("SingleSheet uses the nominal product and zero margin, lap, and angle.");
        PathsD usable = UsableRegion(boundary, 0);
        PathsD clipped = Clipper.RectClip(new(0, 0, product.LengthMm, product.WidthMm), usable, Precision);
        clipped = Clipper.Union(clipped, [], FillRule.NonZero, Precision);
        // More than 0.1 mm² of the usable region outside the sheet rejects the request.
        if (AbsArea(Clipper.Difference(usable, clipped, FillRule.NonZero, Precision)) > .1)
            throw new ArgumentException("SingleSheet requires the finished boundary to be inside one mesh.");
        double covered = AbsArea(clipped);
        if (covered < 1) throw new ArgumentException("The selected mesh does not cover the boundary.");
        Point2[][] rings = ToRings(clipped);
        return new MeshLayout(0, 0, 0, rings, [new(1, new(0, 0), rings, covered)], covered,
            covered, product.LengthMm * product.WidthMm, 0, 1);
    }

    /// <summary>Creates wire lines clipped to the finished irregular panel.</summary>
    public static IEnumerable<MeshWire> Wires(MeshPanel panel, WeldedMeshProduct product)
    {
        // Horizontal lines start at the panel origin plus WireOffsetY and advance by SpacingX
        // until they reach the far edge of the full panel. Only the parts inside the cut rings are
        // returned.
        double y = panel.OriginMm.Y + product.WireOffsetY;
        while (y < panel.OriginMm.Y + product.WidthMm)
        {
            foreach (MeshWire w in WireSegments(panel, y, true)) yield return w;
            y += product.SpacingX;
        }
        // Vertical lines start at the panel origin plus WireOffsetX and advance by SpacingY.
        double x = panel.OriginMm.X + product.WireOffsetX;
        while (x < panel.OriginMm.X + product.LengthMm)
        {
            foreach (MeshWire w in WireSegments(panel, x, false)) yield return w;
            x += product.SpacingY;
        }
    }
    private static IEnumerable<MeshWire> WireSegments(MeshPanel panel, double coordinate, bool horizontal)
    {
        var hits = new List<double>();
        foreach (var ring in panel.CutRingsMm)
        for (int i = 0; i < ring.Length; i++)
        {
            Point2 p1 = ring[i], p2 = ring[(i + 1) % ring.Length];
            double c1 = horizontal ? p1.Y : p1.X, c2 = horizontal ? p2.Y : p2.X;
            // The half-open test counts a vertex lying exactly on the line once and never counts
            // edges that run along it. This keeps the number of hits even for closed rings.
            if ((c1 <= coordinate && c2 > coordinate) || (c2 <= coordinate && c1 > coordinate))
                hits.Add((horizontal ? p1.X : p1.Y) + (coordinate - c1) / (c2 - c1) *
                    ((horizontal ? p2.X : p2.Y) - (horizontal ? p1.X : p1.Y)));
        }
        hits.Sort();
        // The sorted hits pair up as entry and exit points. For example, a 100 mm square crossed
        // at mid-height gives hits 0 and 100 and one segment. Pieces of 0.001 mm or less are
        // dropped.
        for (int s = 0; s + 1 < hits.Count; s += 2)
            if (hits[s + 1] - hits[s] > .001)
                yield return horizontal
                    ? new(new(hits[s], coordinate), new(hits[s + 1], coordinate))
                    : new(new(coordinate, hits[s]), new(coordinate, hits[s + 1]));
    }

    /// <summary>
    /// Twice the signed area of the triangle; positive when b lies to the left of the direction
    /// from origin to a.
    /// </summary>
    internal static double Cross(Point2 origin, Point2 a, Point2 b) => (a.X - origin.X) * (b.Y - origin.Y) - (a.Y - origin.Y) * (b.X - origin.X);
    /// <summary>
    /// The point counts as on the segment when the cross product is below 1e-7 and it lies inside
    /// the segment's bounding box widened by 1e-7. The cross tolerance is absolute, not scaled by
    /// edge length.
    /// </summary>
    internal static bool IsOnSegment(Point2 start, Point2 end, Point2 point) =>
        Math.Abs(Cross(start, end, point)) < 1e-7 && point.X >= Math.Min(start.X, end.X) - 1e-7 && point.X <= Math.Max(start.X, end.X) + 1e-7 &&
        point.Y >= Math.Min(start.Y, end.Y) - 1e-7 && point.Y <= Math.Max(start.Y, end.Y) + 1e-7;
}
