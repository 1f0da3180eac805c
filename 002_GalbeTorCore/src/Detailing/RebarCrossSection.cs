/*
 * Finds where longitudinal bars cross a drawn cut line and turns those crossings into a
 * cross-section of one closed stirrup. CrossingsAt intersects each bar's straight and arc segments
 * with the cut, member by member across any range distribution. The zone helpers (Across,
 * WithinZone, IntersectsZone, BalancedCut) measure points against the stirrup range's axis and
 * decide whether the cut really passes through the stirrup. Build validates the stirrup and
 * options, gathers hits or stored placements per bar, and groups them into rows or sides. It then
 * moves the stirrup to a local frame and returns it with laid-out bar circles, a beam outline and
 * per-bar counts.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Builds beam cross-sections from a cut line drawn across longitudinal bars and a closed stirrup. It finds where the
/// bars cross the line, sorts them into rows or sides, and returns the stirrup moved to the origin with its section
/// bars and beam outline.
/// </summary>
public static class RebarCrossSection
{
    /// <summary>
    /// Sums the quantity carried by each hit. Because allowMultiple stays false, a bar that crosses
    /// the cut at two distinct points throws instead of being counted twice.
    /// </summary>
    public static int CountAt(BarCurveDocument bar, Point2 cutStart, Point2 cutEnd)
        => CrossingsAt(bar, cutStart, cutEnd).Sum(h => h.Count);

    /// <summary>Exact points where a longitudinal bar, and each member of its range distribution, crosses the cut
    /// line. Coincident points on one bar are merged.</summary>
    public static IReadOnlyList<CrossSectionHit> CrossingsAt(
        BarCurveDocument bar, Point2 cutStart, Point2 cutEnd, bool allowMultiple = false)
    {
        // Only longitudinal bars can produce section hits; any other role yields an empty list
        // rather than an error.
        bar.Validate();
        if (bar.ReinforcementRole != BarCurveDocument.LongitudinalRole)
            return Array.Empty<CrossSectionHit>();
        // The cut must have finite coordinates and be at least 1 mm long, so the direction (dx,
        // dy) used below never degenerates to zero length.
        if (new[] { cutStart.X, cutStart.Y, cutEnd.X, cutEnd.Y }.Any(v => !double.IsFinite(v)) ||
            cutStart.DistanceTo(cutEnd) < 1.0)
            throw new ArgumentException("The cut line must be a finite, measurable command taken from the model.");

        // Only the body segments are intersected, so end hooks never add crossings.
        var bodySegments = BarEndHookEditor.Read(bar).Body;
        var bodyBar = bar with { };
        bodyBar.Segments = bodySegments;
        bodyBar.StartHookDegrees = 0;
        bodyBar.FinishHookDegrees = 0;
        bodyBar.StartHookTailMm = null;
        bodyBar.FinishHookTailMm = null;
        bodyBar.BarDistribution = null;
        bodyBar.Quantity = 1;
        var intersections = new List<CrossSectionHit>();
        // A bar with no distribution is intersected once, and each hit carries the bar's whole
        // Quantity. A distributed bar is rebuilt per station and each member's hits carry 1.
        var plan = bar.BarDistribution;
        if (plan is null)
        {
            CrossingSpan(bodySegments, bar.Quantity);
            return intersections;
        }
        var stations = plan.StationsMm();
        // Caps the work at 200 members per bar.
        if (stations.Count > 200) throw new ArgumentException("The range distribution is too large.");
        var direction = BarDistributionGeometry.SourceDirection(bar.Segments);
        foreach (var station in stations)
        {
            // Maps a source point onto the member at this station, then offsets the result by the
            // distribution's start point.
            Point2 Shifted(Point2 p)
            {
                var moved = BarDistributionGeometry.MemberPoint(p, bar.Segments[0].StartMm, plan, station, direction);
                return new Point2(moved.X + plan.StartMm.X, moved.Y + plan.StartMm.Y);
            }
            // Without a taper every member is the body translated point by point, arc centres
            // included. With a taper the member geometry comes from the trapezoidal helper, which
            // takes the diameter as well.
            var members = plan.Taper is null
                ? bodySegments.Select(s => s with
                {
                    StartMm = Shifted(s.StartMm),
                    EndMm = Shifted(s.EndMm),
                    CenterMm = s.CenterMm is null ? null : Shifted(s.CenterMm.Value)
                }).ToArray()
                : TrapezoidalDistributionGeometry.Member(bodySegments, bar.DiameterMm, plan, station);
            CrossingSpan(members, 1);
        }
        return intersections;

        // Collects distinct crossing points for one bar or one member into the enclosing
        // intersections list. It holds the rule that a span may cross the cut only once unless
        // multiple crossings are allowed.
        void CrossingSpan(IReadOnlyList<BarPathSegment> span, int quantity)
        {
            var hits = new List<Point2>();
            var dx = cutEnd.X - cutStart.X;
            var dy = cutEnd.Y - cutStart.Y;
            foreach (var segment in span)
            {
                var a = segment.StartMm;
                var b = segment.EndMm;
                if (segment.Kind == BarPathSegment.KindLine)
                {
                    var ex = b.X - a.X;
                    var ey = b.Y - a.Y;
                    // den is the 2D cross product of the segment direction and the cut direction.
                    // Near zero means the two are parallel and the parametric solution below has
                    // no unique answer.
                    var den = ex * dy - ey * dx;
                    if (Math.Abs(den) < 1e-9)
                    {
                        // A straight leg lying along the cut line and overlapping it has no defined crossing.
                        if (Math.Abs((a.X - cutStart.X) * dy - (a.Y - cutStart.Y) * dx) < 0.001 &&
                            Math.Max(Math.Min(a.X, b.X), Math.Min(cutStart.X, cutEnd.X)) <= Math.Min(Math.Max(a.X, b.X), Math.Max(cutStart.X, cutEnd.X)) + 0.001 &&
                            Math.Max(Math.Min(a.Y, b.Y), Math.Min(cutStart.Y, cutEnd.Y)) <= Math.Min(Math.Max(a.Y, b.Y), Math.Max(cutStart.Y, cutEnd.Y)) + 0.001)
                            throw new ArgumentException($"Bar {bar.Mark} lies along the section line and its cross-section is undefined!");
                        // A parallel leg that does not overlap the cut has no crossing and is
                        // skipped.
                        continue;
                    }
                    // t is the position along the segment and u the position along the cut, each 0
                    // to 1 inside its line. For segment (0,0)-(10,0) and cut (5,-5)-(5,5): den =
                    // 100, t = 0.5, u = 0.5, giving the hit (5,0).
                    var t = ((cutStart.X - a.X) * dy - (cutStart.Y - a.Y) * dx) / den;
                    var u = ((cutStart.X - a.X) * ey - (cutStart.Y - a.Y) * ex) / den;
                    // The 1e-8 tolerance keeps hits exactly at a segment end. AddDistinct then
                    // merges the duplicate that the next segment produces at the shared joint.
                    if (t is >= -1e-8 and <= 1 + 1e-8 && u is >= -1e-8 and <= 1 + 1e-8)
                        AddDistinct(new Point2(a.X + t * ex, a.Y + t * ey), hits);
                    continue;
                }

                // For an arc, the cut is solved as a quadratic in its own parameter t against the
                // circle through the start point. The roots are then filtered to the arc's swept
                // angle.
                var center = segment.CenterMm!.Value;
                var radius = center.DistanceTo(a);
                var fx = cutStart.X - center.X;
                var fy = cutStart.Y - center.Y;
                var qa = dx * dx + dy * dy;
                var qb = 2 * (fx * dx + fy * dy);
                var qc = fx * fx + fy * fy - radius * radius;
                var disc = qb * qb - 4 * qa * qc;
                // A negative discriminant means the infinite cut line misses the circle.
                if (disc < 0) continue;
                var root = Math.Sqrt(Math.Max(0, disc));
                var startAngle = Math.Atan2(a.Y - center.Y, a.X - center.X);
                var endAngle = Math.Atan2(b.Y - center.Y, b.X - center.X);
                // arcSpan is the angle swept from start to end in the arc's direction of travel,
                // normalised into [0, 2π).
                var arcSpan = NormalizeAngle(segment.CounterClockwise ? endAngle - startAngle : startAngle - endAngle);
                foreach (var t in new[] { (-qb - root) / (2 * qa), (-qb + root) / (2 * qa) })
                {
                    if (t is < -1e-8 or > 1 + 1e-8) continue;
                    var point = new Point2(cutStart.X + t * dx, cutStart.Y + t * dy);
                    var angle = Math.Atan2(point.Y - center.Y, point.X - center.X);
                    // A circle hit lies on the arc when its sweep from the start angle, measured
                    // the same way, does not exceed the arc's sweep.
                    if (NormalizeAngle(segment.CounterClockwise ? angle - startAngle : startAngle - angle) <= arcSpan + 1e-8)
                        AddDistinct(point, hits);
                }
            }
            // More than one distinct point on one span means the bar runs along or doubles across
            // the cut, which has no single section position.
            if (hits.Count > 1 && !allowMultiple)
                throw new ArgumentException($"Bar {bar.Mark} lies along the section line and its cross-section is undefined!");
            foreach (var point in hits)
                intersections.Add(new CrossSectionHit(point, quantity));
        }
    }

    /// <summary>
    /// Gives the signed offset of a point to the left of the range axis, running from StartMm to
    /// EndMm, as a cross product scaled by 1/LengthMm. For an axis from (0,0) to (1000,0) with
    /// LengthMm 1000, the point (200,50) gives 50.
    /// </summary>
    private static double Across(StirrupDistribution plan, Point2 point)
        => -(point.X - plan.StartMm.X) * (plan.EndMm.Y - plan.StartMm.Y) / plan.LengthMm +
           (point.Y - plan.StartMm.Y) * (plan.EndMm.X - plan.StartMm.X) / plan.LengthMm;

    /// <summary>
    /// Points within 0.001 mm of an existing hit are treated as the same crossing.
    /// </summary>
    private static void AddDistinct(Point2 p, List<Point2> hits)
    {
        if (hits.All(h => h.DistanceTo(p) > 1e-3)) hits.Add(p);
    }

    /// <summary>
    /// The % operator keeps the sign of a negative angle, so τ is added and the modulo taken again.
    /// For example, -π/2 becomes 3π/2.
    /// </summary>
    internal static double NormalizeAngle(double angle)
        => (angle % Math.Tau + Math.Tau) % Math.Tau;

    /// <summary>Whether a point lies inside the stirrup range's zone: between its first and last stations and
    /// within its steel extent across the range.</summary>
    public static bool WithinZone(BarCurveDocument link, Point2 point)
    {
        // Only a stirrup that has both a distribution and a stirrup shape defines a zone.
        if (link.Distribution is not { } plan || link.StirrupShape is null) return false;
        var stations = plan.StationsMm();
        var ux = (plan.EndMm.X - plan.StartMm.X) / plan.LengthMm;
        var uy = (plan.EndMm.Y - plan.StartMm.Y) / plan.LengthMm;
        // along is the projection onto the range axis. It is compared with the first and last
        // stations, so the station list must be non-empty and ordered along the axis.
        var along = (point.X - plan.StartMm.X) * ux + (point.Y - plan.StartMm.Y) * uy;
        var across = Across(plan, point);
        // Explicit bottom and top extents override the computed steel range. Every bound is
        // widened by 0.01 mm.
        var (low, high) = plan.SteelRange(link.StirrupShape.HeightMm, link.NominalCoverMm ?? 0);
        return along >= stations[0] - 0.01 && along <= stations[^1] + 0.01 &&
               across >= (plan.BottomExtentMm ?? low) - 0.01 && across <= (plan.TopExtentMm ?? high) + 0.01;
    }

    /// <summary>The cut line trimmed to the stirrup range's steel extent plus cover and
    /// <paramref name="extensionMm"/> beyond each face, keeping the drawn line's direction.</summary>
    public static (Point2 Start, Point2 End) BalancedCut(BarCurveDocument link, Point2 start, Point2 end, double extensionMm)
    {
        // The zone check also guarantees that Across differs by at least 0.001 between the two
        // ends, so the division in At below cannot be by zero.
        if (!double.IsFinite(extensionMm) || extensionMm < 0 || !IntersectsZone(link, start, end))
            throw new ArgumentException("The section line must be placed across the selected stirrup.");
        var plan = link.Distribution!;
        var cover = link.NominalCoverMm ?? 0;
        var (low, high) = plan.SteelRange(link.StirrupShape!.HeightMm, cover);
        // The trimmed cut runs from the bottom face minus cover and extension to the top face plus
        // cover and extension.
        var bottom = (plan.BottomExtentMm ?? low) - cover - extensionMm;
        var top = (plan.TopExtentMm ?? high) + cover + extensionMm;
        var (a, b) = (Across(plan, start), Across(plan, end));
        // Across is linear along the line, so At finds the point where the across value equals q
        // by interpolation. With a = 0, b = 400, bottom = -60 and top = 360, t is -0.15 and 0.9,
        // extending the line past its start.
        Point2 At(double q) { var t = (q - a) / (b - a); var dx = end.X - start.X; var dy = end.Y - start.Y; return new Point2(start.X + t * dx, start.Y + t * dy); }
        // The bottom and top points are returned in the order that matches the drawn line's
        // direction.
        return b > a ? (At(bottom), At(top)) : (At(top), At(bottom));
    }

    /// <summary>Whether a cut line crosses the mid-depth of a closed stirrup's range inside its zone.</summary>
    public static bool IntersectsZone(BarCurveDocument link, Point2 start, Point2 end)
    {
        // Only transverse bars with a rectangular or circular stirrup shape and a distribution can
        // be cut.
        if (link.ReinforcementRole != BarCurveDocument.TransverseRole ||
            link.StirrupShape is not { Shape: var shape } ||
            (shape != StirrupShapeFactory.Rectangular && shape != StirrupShapeFactory.Circular)) return false;
        if (link.Distribution is not { } plan) return false;
        var (low, high) = plan.SteelRange(link.StirrupShape.HeightMm, link.NominalCoverMm ?? 0);
        // The target is the mid-depth of the steel extent, using explicit extents where they are
        // set.
        var across = ((plan.BottomExtentMm ?? low) + (plan.TopExtentMm ?? high)) / 2;
        var (a, b) = (Across(plan, start), Across(plan, end));
        if (Math.Abs(b - a) < 0.001) return false;
        var t = (across - a) / (b - a);
        // The mid-depth must fall between the cut's own end points, not merely on the line through
        // them.
        if (t is < 0 or > 1) return false;
        // The mid-depth point must also lie between the first and last stations along the range.
        return WithinZone(link, new Point2(start.X + t * (end.X - start.X), start.Y + t * (end.Y - start.Y)));
    }

    /// <summary>Groups active bars by mark, diameter, grade, element and shape code. Where stored placements
    /// exist for a group, one canonical bar is kept and those placements are pointed at it.</summary>
    public static (BarCurveDocument[] ActiveBars, CrossSectionPlacedBar[] Placements) MatchPlacedPositions(
        IReadOnlyList<BarCurveDocument> active, IReadOnlyList<BarCurveDocument> context, IReadOnlyList<CrossSectionPlacedBar> placements)
    {
        var bars = new List<BarCurveDocument>();
        var positions = new List<CrossSectionPlacedBar>();
        // The mark is upper-cased for the key, so marks differing only in case fall into one
        // group.
        foreach (var group in active.GroupBy(bar => (bar.Mark.ToUpperInvariant(), bar.DiameterMm, bar.SteelGrade, bar.ElementId, BarBendingSchedule.ShapeCode(bar))))
        {
            // Collects the entity ids of every longitudinal bar in the context with the same key,
            // so placements stored against any equivalent bar are matched.
            var ids = context.Where(bar => bar.ReinforcementRole == BarCurveDocument.LongitudinalRole &&
                BarBendingSchedule.ShapeCode(bar) == group.Key.Item5 &&
                bar.Mark.Equals(group.Key.Item1, StringComparison.OrdinalIgnoreCase) &&
                bar.DiameterMm == group.Key.DiameterMm && bar.SteelGrade == group.Key.SteelGrade &&
                bar.ElementId == group.Key.ElementId).Select(bar => bar.EntityId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Placements are deduplicated by PlacementKey or, when that is null, by their
            // formatted coordinates. The first of each group is kept.
            var placed = placements.Where(p => ids.Contains(p.SourceId))
                .GroupBy(p => p.PlacementKey ?? $"{p.CenterMm.X.ToString(RegulationRules.Current.EngineeringIdentity.Invariant, CultureInfo.InvariantCulture)},{p.CenterMm.Y.ToString(RegulationRules.Current.EngineeringIdentity.Invariant, CultureInfo.InvariantCulture)}").Select(g => g.First()).ToArray();
            // With no stored placements the whole group stays active unchanged.
            if (placed.Length == 0)
            {
                bars.AddRange(group);
                continue;
            }
            var canonical = group.First();
            bars.Add(canonical);
            // All matched placements are re-pointed at the first bar of the group, which becomes
            // the only active bar for it.
            positions.AddRange(placed.Select(p => p with { SourceId = canonical.EntityId }));
        }
        return (bars.ToArray(), positions.ToArray());
    }

    /// <summary>A single closed stirrup moved to the origin by its placement, with its range cleared and a
    /// beam outline sized from the stirrup plus <paramref name="cover"/>.</summary>
    public static BarCurveDocument LocalTemplate(BarCurveDocument stirrup, double cover)
    {
        stirrup.Validate();
        if (stirrup.StirrupShape is not { Shape: var templateShape } ||
            (templateShape != StirrupShapeFactory.Rectangular && templateShape != StirrupShapeFactory.Circular))
            throw new ArgumentException("A section template requires a closed stirrup.");
        // Cover is limited to 0–500 mm, the same range Build accepts.
        if (!double.IsFinite(cover) || cover < 0 || cover > 500)
            throw new ArgumentException("Cover must be between 0 mm and 500 mm.");

        // TryPlacement yields the stirrup's centre and angle from its body. Failure means the body
        // is not a usable closed shape.
        if (!StirrupShapeFactory.TryPlacement(stirrup.StirrupShape!, stirrup.DiameterMm,
                BarEndHookEditor.Read(stirrup).Body, out var placementCentre, out var placementAngle))
            throw new ArgumentException("The stirrup section must be contiguous, planar, finite, non-collinear, and free of gaps or double-backing.");
        var placementCos = Math.Cos(placementAngle);
        var placementSin = Math.Sin(placementAngle);
        // This is the placement centre negated and rotated by minus the placement angle. It is
        // passed to Transform together with the rotation -placementAngle.
        var rotatedPlacementCentre = new Point2(
            -placementCentre.X * placementCos - placementCentre.Y * placementSin,
            placementCentre.X * placementSin - placementCentre.Y * placementCos);
        // The template keeps a single stirrup with no range and no section bars. Its beam section
        // is the stirrup size plus cover on each side.
        return stirrup with
        {
            Segments = StirrupShapeFactory.Transform(stirrup.Segments, rotatedPlacementCentre, -placementAngle),
            Distribution = null,
            Quantity = 1,
            SectionBars = Array.Empty<SectionBarSource>(),
            ShowBeamOutline = false,
            BeamSection = new BeamSectionParameters(stirrup.StirrupShape.WidthMm + 2 * cover,
                                                    stirrup.StirrupShape.HeightMm + 2 * cover),
            NominalCoverMm = cover
        };
    }

    /// <summary>
    /// Builds the full section result. Validation happens first, then every bar is turned either
    /// into fixed circles from stored placements or into row and side sources for the layout.
    /// </summary>
    public static CrossSectionResult Build(
        BarCurveDocument stirrup, IReadOnlyList<BarCurveDocument> bars,
        Point2 start, Point2 end, CrossSectionOptions options)
    {
        stirrup.Validate();
        var shape = stirrup.StirrupShape;
        if (shape is not { Shape: var closedShape } ||
            (closedShape != StirrupShapeFactory.Rectangular && closedShape != StirrupShapeFactory.Circular) ||
            stirrup.ReinforcementRole != BarCurveDocument.TransverseRole)
            throw new ArgumentException("The section workflow accepts exactly one closed UK transverse bar.");
        if (string.IsNullOrWhiteSpace(options.Label) || options.Label.Length > 40 ||
            options.Label.Any(char.IsControl) || options.DetailScale is < 1 or > 1000 ||
            options.SheetScale is < 1 or > 1000 || !double.IsFinite(options.CoverMm) ||
            options.CoverMm is < 0 or > 500 ||
            options.Rows is null || options.Placements is null)
            throw new ArgumentException("The submitted section labels, scales, or cover are invalid.");
        if (start.DistanceTo(end) < 1.0)
            throw new ArgumentException("The cut line must be a finite, measurable command taken from the model.");
        // Duplicate entity ids are rejected case-insensitively. This also keeps the counts.Add
        // calls below from throwing.
        if (bars.Select(b => b.EntityId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != bars.Count)
            throw new ArgumentException("Each reinforcing bar can appear only once in a section validation.");
        // A ranged stirrup must be genuinely crossed by the cut. A single unranged stirrup is
        // accepted only with explicit confirmation.
        if (stirrup.Distribution is not null)
        {
            if (!IntersectsZone(stirrup, start, end))
                throw new ArgumentException("The section line must be placed across the selected stirrup.");
        }
        else if (!options.RepresentativeLinkConfirmed)
            throw new ArgumentException("A representative stirrup requires explicit confirmation after the command's cut line is chosen.");

        var bodySegments = BarEndHookEditor.Read(stirrup).Body;
        if (!StirrupShapeFactory.TryPlacement(shape, stirrup.DiameterMm, bodySegments,
                out var placementCentre, out var placementAngle))
            throw new ArgumentException("The stirrup section must be a contiguous, planar, finite closed area on one plane, with no gaps or double-backing.");
        var cos = Math.Cos(placementAngle);
        var sin = Math.Sin(placementAngle);
        // placementOrigin is computed the same way as in LocalTemplate.
        var placementOrigin = new Point2(
            -placementCentre.X * cos - placementCentre.Y * sin,
            placementCentre.X * sin - placementCentre.Y * cos);

        var circles = new List<SectionBarCircle>();
        var placements = new List<SectionBarSource>();
        var counts = new Dictionary<string, int>();
        var rowLows = new Dictionary<string, double>();
        var originalIds = new Dictionary<string, string>();
        foreach (var bar in bars)
        {
            // Multiple crossings per bar are allowed when auto-discovering or when this bar has an
            // Auto row instruction, because several hits then become separate rows.
            var barHits = CrossingsAt(bar, start, end, options.AutoDiscover || options.Rows.Any(r => r.SourceId == bar.EntityId && r.Row == "Auto"));
            var exactPlacements = options.Placements.Where(p => p.SourceId == bar.EntityId).ToArray();
            if (exactPlacements.Length > 0)
            {
                // Stored placements apply only if the bar actually crosses the cut. Otherwise it
                // counts 0 and draws nothing.
                var count = barHits.Count > 0 ? exactPlacements.Length : 0;
                counts.Add(bar.EntityId, count);
                if (count > 0)
                    foreach (var exactPlacement in exactPlacements)
                    {
                        if (!double.IsFinite(exactPlacement.CenterMm.X) || !double.IsFinite(exactPlacement.CenterMm.Y))
                            throw new ArgumentException("A submitted placed-reinforcement position is not finite.");
                        // A stored circle is tagged Top or Bottom by comparing its Y with half the
                        // stirrup height in the local frame.
                        circles.Add(new SectionBarCircle(exactPlacement.CenterMm, bar.DiameterMm, bar.EntityId, bar.Mark,
                            exactPlacement.CenterMm.Y > shape.HeightMm / 2 ? BeamSectionCornerMask.Top : BeamSectionCornerMask.Bottom)
                            { ColorHex = exactPlacement.ColorHex ?? options.SourceColors.FirstOrDefault(c => c.SourceId == bar.EntityId)?.ColorHex });
                    }
                continue;
            }

            // When auto-discovering, hits outside the stirrup's zone are discarded before
            // counting.
            if (options.AutoDiscover)
                barHits = barHits.Where(h => WithinZone(stirrup, h.Point)).ToArray();
            var totalCount = barHits.Sum(h => h.Count);
            counts.Add(bar.EntityId, totalCount);
            // A bar that misses the cut is still recorded with a count of 0.
            if (totalCount == 0) continue;
            var rows = options.Rows.Where(r => r.SourceId == bar.EntityId).ToArray();
            // A single row instruction wins. Otherwise the bar falls back to Auto when discovering
            // and to Sides when not.
            var row = rows.Length == 1 ? rows[0].Row : options.AutoDiscover ? "Auto" : "Sides";
            if (row is "Auto" or "Sides")
            {
                // Hits are grouped into rows by their height above the bottom of the steel range,
                // clamped so each row stays clear of both faces.
                var member = stirrup.Distribution ?? throw new ArgumentException($"Bar {bar.Mark} has no active stirrup range.");
                // The row height is measured from the bottom of the steel range. That uses the
                // stirrup's own cover if set, else the option's cover, and is overridden by an
                // explicit bottom extent.
                var (low, _) = member.SteelRange(shape.HeightMm, stirrup.NominalCoverMm ?? options.CoverMm);
                low = member.BottomExtentMm ?? low;
                // inside is the distance from a face to the bar centre: stirrup diameter plus bar
                // radius. With a 10 mm stirrup and a 20 mm bar it is 20, so a 400 mm height clamps
                // rows to 20–380.
                var inside = stirrup.DiameterMm + bar.DiameterMm / 2;
                // Math.Clamp needs its lower bound no greater than its upper bound, so a stirrup
                // too shallow for two insets is rejected here.
                if (shape.HeightMm < 2 * inside)
                    throw new ArgumentException($"Bar {bar.Mark} row geometry is inside the stirrup.");
                foreach (var rowGroup in barHits.GroupBy(h =>
                    Math.Round(Math.Clamp(Across(member, h.Point) - low, inside, shape.HeightMm - inside), 3)))
                {
                    // The row id is a GUID taken from the first 16 bytes of a SHA-256 hash of the
                    // entity id and row height. The same bar and row therefore always get the same
                    // id.
                    var rowId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(
                        bar.EntityId + "|" + rowGroup.Key.ToString(CultureInfo.InvariantCulture))).AsSpan(0, 16).ToArray()).ToString("D");
                    var rowCount = rowGroup.Sum(h => h.Count);
                    // In Auto mode an intermediate row of one or two hits becomes a mirrored pair of side bars.
                    if (row == "Auto" && rowCount <= 2 &&
                        rowGroup.Key > inside + 0.01 &&
                        rowGroup.Key < shape.HeightMm - inside - 0.01)
                    {
                        foreach (var restoredRow in new[] { BeamSectionCornerMask.Left, BeamSectionCornerMask.Right })
                        {
                            var mirroredId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(rowId + restoredRow)).AsSpan(0, 16).ToArray()).ToString("D");
                            placements.Add(new SectionBarSource(mirroredId, bar.Mark, bar.DiameterMm, 1, restoredRow));
                            rowLows[mirroredId] = rowGroup.Key;
                            originalIds[mirroredId] = bar.EntityId;
                        }
                        // The bar's count is raised to the two mirrored bars: one hit adds 1, two
                        // hits add 0.
                        counts[bar.EntityId] += (2 - rowCount);
                    }
                    else
                    {
                        // Non-mirrored rows, including every row in Sides mode, are added under
                        // the Bottom mask. Their recorded height in rowLows places them.
                        placements.Add(new SectionBarSource(rowId, bar.Mark, bar.DiameterMm, rowCount, BeamSectionCornerMask.Bottom));
                        rowLows[rowId] = rowGroup.Key;
                        originalIds[rowId] = bar.EntityId;
                    }
                }
            }
            else
            {
                // An explicit instruction must name one of the four faces, and all the bar's hits
                // go to that face.
                if (row is not (BeamSectionCornerMask.Bottom or BeamSectionCornerMask.Top
                    or BeamSectionCornerMask.Left or BeamSectionCornerMask.Right))
                    throw new ArgumentException($"The instruction for {bar.Mark} does not name a valid row or side.");
                placements.Add(new SectionBarSource(bar.EntityId, bar.Mark, bar.DiameterMm, totalCount, row));
            }
        }
        if (placements.Count == 0 && circles.Count == 0)
            throw new ArgumentException("No eligible bar intersected this cut line inside the selected stirrup.");

        // The section stirrup is moved into the local frame with its range cleared. It carries the
        // collected sources, and its beam size is the stirrup plus the option's cover.
        var section = stirrup with
        {
            Segments = StirrupShapeFactory.Transform(stirrup.Segments, placementOrigin, -placementAngle),
            Distribution = null, Quantity = 1,
            SectionBars = placements,
            ShowBeamOutline = false,
            BeamSection = new BeamSectionParameters(shape.WidthMm + 2 * options.CoverMm,
                                                    shape.HeightMm + 2 * options.CoverMm),
            NominalCoverMm = options.CoverMm
        };
        // The clear gap is never reduced below the stirrup's own value. The regulation minimum is
        // taken for the largest bar, and bars is non-empty here because something was placed.
        section.SectionClearGapMm = Math.Max(stirrup.SectionClearGapMm,
            RegulationAuthority.MinimumClearMm(bars.Max(r => r.DiameterMm), RegulationRules.Current.Detailing.MaximumAggregateMm, 1.0, 5.0));
        var layout = LongitudinalSectionLayout.Create(section, rowLows);
        // Synthetic row and mirror ids are mapped back to the source bar's id for the circle and
        // for its colour lookup. Stored-placement circles are appended unchanged.
        var finalCircles = layout.Select(circle => circle with
        {
            SourceEntityId = originalIds.GetValueOrDefault(circle.SourceEntityId, circle.SourceEntityId),
            ColorHex = options.SourceColors.FirstOrDefault(color => color.SourceId == originalIds.GetValueOrDefault(circle.SourceEntityId, circle.SourceEntityId))?.ColorHex
        }).Concat(circles).ToArray();
        var o = options.CoverMm;
        // The outline extends the cover beyond a stirrup occupying 0–WidthMm by 0–HeightMm in the
        // local frame.
        var outline = new[] { new Point2(-o, -o), new Point2(shape.WidthMm + o, -o), new Point2(shape.WidthMm + o, shape.HeightMm + o), new Point2(-o, shape.HeightMm + o) };
        return new CrossSectionResult(section, outline, finalCircles, counts);
    }
}
