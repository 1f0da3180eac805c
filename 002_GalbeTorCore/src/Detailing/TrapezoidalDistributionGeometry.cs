/*
 * Works out how a bar path repeated along a trapezoidal distribution must be reshaped at each
 * station, and groups the resulting shapes into countable variants. Four half-planes are built
 * from the cover and taper edges. The segments before and after a straight body segment are turned
 * into a frame where the body runs along +Y. Solve then finds the lowest start and highest end for
 * the body that keep each side's segments inside every half-plane. Member rebuilds the path from
 * these limits through plan.At, and ValidateMembers and Variants use Member for the first and last
 * stations or for every station.
 */
using System.Globalization;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Cutting geometry and known circular/straight/circular variants for a trapezoidal distribution.</summary>
public static class TrapezoidalDistributionGeometry
{
    /// <summary>
    /// Cover-offset half-planes X·u + Y·v ≥ K that bound the trapezoidal profile in unrotated coordinates.
    /// </summary>
    private static IReadOnlyList<Plane> PlanesOrThrow(StirrupDistribution plan, double diameter)
    {
        // A taper is required, and Validate checks it against the distribution length before any
        // slope is divided out.
        var taper = plan.Taper ?? throw new ArgumentException("装配分布不是梯形渐变 Member。");
        taper.Validate(plan.LengthMm);
        // Cover is measured to the bar centreline, so half the diameter is added.
        var cover = taper.CoverMm + diameter / 2;
        // du and dv are the slopes of the bottom and top edges per mm of length. Bottom edge 0→100
        // over 1000 gives du = 0.1.
        var du = (taper.LastBottomMm - taper.FirstBottomMm) / plan.LengthMm;
        var dv = (taper.LastTopMm - taper.FirstTopMm) / plan.LengthMm;
        // Dividing by lu or lv makes each edge normal unit length, so K is a true distance. The
        // bottom plane then reads Y − du·X ≥ FirstBottom + cover·lu, with lu ≈ 1.005 for du = 0.1.
        var lu = Math.Sqrt(1 + du * du);
        var lv = Math.Sqrt(1 + dv * dv);
        return
        [
            // Start cap ray (-u), end cap ray (+u), bottom edge ray and top edge ray.
            new(1, 0, cover), new(-1, 0, -plan.LengthMm + cover),
            new(-du / lu, 1 / lu, taper.FirstBottomMm / lu + cover), new(dv / lv, -1 / lv, -taper.FirstTopMm / lv + cover)
        ];
    }

    private static BarPathSegment BodyOrThrow(IReadOnlyList<BarPathSegment> path, StirrupDistribution plan)
    {
        var bodyIndex = plan.Taper!.SegmentIndex;
        // Accepts at most 128 segments. The body index must point at a line at least 1 mm long,
        // because Unrotate divides by its length.
        if (path.Count > 128 || bodyIndex >= path.Count || path[bodyIndex].Kind != "line" ||
            path[bodyIndex].StartMm.DistanceTo(path[bodyIndex].EndMm) < 1)
            throw new ArgumentException("内部钢筋路径与梯形 Member 模型不匹配。");
        return path[bodyIndex];
    }

    private static Point2 Unrotate(Point2 point, Point2 origin, BarPathSegment body)
    {
        var length = body.StartMm.DistanceTo(body.EndMm);
        var bodyX = (body.EndMm.X - body.StartMm.X) / length;
        var bodyY = (body.EndMm.Y - body.StartMm.Y) / length;
        var dx = point.X - origin.X;
        var dy = point.Y - origin.Y;
        // Projects onto the body direction for Y and onto its clockwise normal for X. With the
        // body along +X, a point offset (dx, dy) becomes (−dy, dx).
        return new(dx * bodyY - dy * bodyX, dx * bodyX + dy * bodyY);
    }

    /// <summary>Maps a path segment into the body's unrotated coordinate frame.</summary>
    private static BarPathSegment Unrotate(BarPathSegment segment, Point2 origin, BarPathSegment body) =>
        segment with
        {
            StartMm = Unrotate(segment.StartMm, origin, body),
            EndMm = Unrotate(segment.EndMm, origin, body),
            CenterMm = segment.CenterMm is { } center ? Unrotate(center, origin, body) : null
        };

    /// <summary>
    /// Minimum of the linear functional x·X + y·Y over a segment: its endpoints and, for arcs, the extreme point
    /// of the circle when that point lies within the arc's sweep.
    /// </summary>
    private static double Support(BarPathSegment segment, double x, double y)
    {
        // On a line the minimum of a linear function lies at an endpoint, so arcs alone need the
        // extra check below.
        var result = Math.Min(x * segment.StartMm.X + y * segment.StartMm.Y,
            x * segment.EndMm.X + y * segment.EndMm.Y);
        if (segment.Kind != "arc") return result;
        var center = segment.CenterMm!.Value;
        var startAngle = Math.Atan2(segment.StartMm.Y - center.Y, segment.StartMm.X - center.X);
        var endAngle = Math.Atan2(segment.EndMm.Y - center.Y, segment.EndMm.X - center.X);
        // Counter-clockwise angle from a to b, wrapped into [0, 2π).
        static double AngleBetween(double a, double b) => ((b - a) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        var sweep = segment.CounterClockwise ? AngleBetween(startAngle, endAngle) : AngleBetween(endAngle, startAngle);
        // The point of a circle that minimises x·X + y·Y lies at the angle of −(x, y) from the
        // centre.
        var extremeAngle = Math.Atan2(-y, -x);
        var deltaToExtreme = segment.CounterClockwise
            ? AngleBetween(startAngle, extremeAngle)
            : AngleBetween(extremeAngle, startAngle);
        // The small tolerance keeps an extreme point that falls exactly on an arc end.
        if (deltaToExtreme <= sweep + 1e-10)
            result = Math.Min(result, x * center.X + y * center.Y - center.DistanceTo(segment.StartMm) * Math.Sqrt(x * x + y * y));
        return result;
    }

    private static (double First, double Last) Solve(IEnumerable<BarPathSegment> branchSegments,
        IReadOnlyList<Plane> planes, double cut)
    {
        var branch = branchSegments.ToArray();
        var first = double.NegativeInfinity;
        var last = double.PositiveInfinity;
        foreach (var (x, y, k) in planes)
        {
            // Clamping with 0 also counts the joint point (0, 0) itself, so an empty branch still
            // constrains the body end.
            var support = Math.Min(0, branch.Select(s => Support(s, x, y)).DefaultIfEmpty(0).Min());
            // For a point placed at (cut + X, origin + Y), x·(cut+X) + y·(origin+Y) ≥ k needs
            // y·origin ≥ offset.
            var offset = k - x * cut - support;
            if (Math.Abs(y) < 1e-12)
            {
                // A plane with no Y component, such as a cap, cannot be met by moving the origin,
                // so it must already hold at this cut.
                if (offset > 1e-6) throw new ArgumentException("水平面在截面尾部无交点。");
            }
            else if (y > 0) first = Math.Max(first, offset / y);
            else last = Math.Min(last, offset / y);
        }
        // A bound missing on either side, or a lower bound past the upper, means no position fits.
        if (!double.IsFinite(first) || !double.IsFinite(last) || first > last + 1e-6)
            throw new ArgumentException("背/腹多边形无正长度公共区。");
        return (first, last);
    }

    /// <summary>Builds the bar path at the given station, fitting the body between the cover-offset limits.</summary>
    public static IReadOnlyList<BarPathSegment> Member(IReadOnlyList<BarPathSegment> path,
        double diameter, StirrupDistribution plan, double station)
    {
        if (!double.IsFinite(diameter) || diameter <= 0 || !double.IsFinite(station))
            throw new ArgumentException("直径或截面位置无效。");
        var body = BodyOrThrow(path, plan);
        var bodyIndex = plan.Taper!.SegmentIndex;
        var planes = PlanesOrThrow(plan, diameter);
        // Segments before the body are expressed relative to the body start, and those after
        // relative to its end, so each branch moves with its own body end.
        var first = path.Take(bodyIndex).Select(s => Unrotate(s, body.StartMm, body)).ToArray();
        var last = path.Skip(bodyIndex + 1).Select(s => Unrotate(s, body.EndMm, body)).ToArray();
        // Only the start branch's lower limit and the end branch's upper limit are used, which
        // makes the body as long as the cover allows.
        var firstOffset = Solve(first, planes, station).First;
        var lastOffset = Solve(last, planes, station).Last;
        // The body must end up at least 1 mm long.
        if (lastOffset - firstOffset < 1) throw new ArgumentException("可布置梯形 Member 的公共长度过小。");

        // Maps local branch coordinates to distribution coordinates (station + X, origin + Y)
        // through plan.At.
        BarPathSegment Rebuild(BarPathSegment segment, double origin) =>
            segment with
            {
                StartMm = plan.At(station + segment.StartMm.X, origin + segment.StartMm.Y),
                EndMm = plan.At(station + segment.EndMm.X, origin + segment.EndMm.Y),
                CenterMm = segment.CenterMm is { } center ? plan.At(station + center.X, origin + center.Y) : null
            };

        // Segment order is kept: start branch, new body line, end branch.
        return first.Select(s => Rebuild(s, firstOffset))
            .Concat([new BarPathSegment { Kind = "line", StartMm = plan.At(station, firstOffset), EndMm = plan.At(station, lastOffset) }])
            .Concat(last.Select(s => Rebuild(s, lastOffset))).ToArray();
    }

    /// <summary>Minimum straight offset in rotated plan coordinates, derived from each linear half-plane ray.</summary>
    public static (double ThicknessOffsetMm, double WidthOffsetMm) MinimumOffsets(
        IReadOnlyList<BarPathSegment> path, double diameter, StirrupDistribution plan)
    {
        var body = BodyOrThrow(path, plan);
        var cover = plan.Taper!.CoverMm + diameter / 2;
        // The whole path is taken about the body start, so X is the perpendicular offset from the
        // body line.
        var unrotated = path.Select(s => Unrotate(s, body.StartMm, body)).ToArray();
        // Thickness is cover minus the smallest X, and width is cover plus the largest X, each
        // floored at 0. With X from −50 to 20 and cover 30, this gives (80, 50).
        return (
            Math.Max(0, cover - unrotated.Min(s => Support(s, 1, 0))),
            Math.Max(0, cover - unrotated.Min(s => Support(s, -1, 0))));
    }

    /// <summary>Validates the first and last stations against the final path.</summary>
    public static void ValidateMembers(IReadOnlyList<BarPathSegment> path, double diameter, StirrupDistribution plan)
    {
        // Member is used only for its exceptions; the rebuilt paths are discarded.
        var stations = plan.StationsMm();
        Member(path, diameter, plan, stations[0]);
        Member(path, diameter, plan, stations[^1]);
    }

    /// <summary>Duplicates paths and distribution together with new identity/mark.</summary>
    public static BarCurveDocument Copy(BarCurveDocument source, Point2 displacement,
        string newId, string newMark)
    {
        source.Validate();
        // The new ID must parse as a GUID and differ from the source ID, ignoring case.
        if (source.BarDistribution?.Taper is null || !Guid.TryParse(newId, out _) ||
            string.Equals(source.EntityId, newId, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("变体源对象或确定性 ID 无效。");
        if (!double.IsFinite(displacement.X) || !double.IsFinite(displacement.Y)) throw new ArgumentException("变体平移无效。");
        var distribution = source.BarDistribution;
        // Segments and both distribution end points move by the same displacement, and the section
        // reference and section bars are cleared.
        var variant = source with
        {
            EntityId = newId, Mark = newMark, SectionReference = null, SectionBars = [],
            Segments = source.Segments.Select(s => s with
            {
                StartMm = new(s.StartMm.X + displacement.X, s.StartMm.Y + displacement.Y),
                EndMm = new(s.EndMm.X + displacement.X, s.EndMm.Y + displacement.Y),
                CenterMm = s.CenterMm is { } c ? new Point2(c.X + displacement.X, c.Y + displacement.Y) : null
            }).ToArray(),
            BarDistribution = distribution with
            {
                StartMm = new(distribution.StartMm.X + displacement.X, distribution.StartMm.Y + displacement.Y),
                EndMm = new(distribution.EndMm.X + displacement.X, distribution.EndMm.Y + displacement.Y)
            }
        };
        // The variant is validated again after the copy.
        variant.Validate();
        return variant;
    }

    /// <summary>Groups the bar paths of every station into variants with identical shapes and counts them.</summary>
    public static IReadOnlyList<BarCurveDocument> Variants(BarCurveDocument source)
    {
        var plan = source.BarDistribution!;
        var result = new List<BarCurveDocument>();
        var indexBySignature = new Dictionary<string, int>(StringComparer.Ordinal);
        var stations = plan.StationsMm();
        // Suffixes are zero-padded to at least 3 digits, or to the digit count of the station
        // count. 12 stations give "-001", and 1200 give "-0001".
        var pathWidth = Math.Max(3, stations.Count.ToString(CultureInfo.InvariantCulture).Length);
        foreach (var station in stations)
        {
            var path = Member(source.Segments, source.DiameterMm, plan, station);
            // The signature holds kind, chord length, radius and direction with round-trip
            // formatting, and no positions. Only exact doubles match, but paths that differ only
            // by translation or rotation still match.
            var signature = string.Join("|", path.Select(s => FormattableString.Invariant($"{s.Kind}:{s.StartMm.DistanceTo(s.EndMm):R}:{s.CenterMm?.DistanceTo(s.StartMm):R}:{s.CounterClockwise}")));
            // A repeated shape only raises the count, and checked throws on overflow. The stored
            // path stays the first station's.
            if (indexBySignature.TryGetValue(signature, out var index)) result[index] = result[index] with { Quantity = checked(result[index].Quantity + 1) };
            else
            {
                // result.Count is read before Add, so suffixes start at 1.
                indexBySignature[signature] = result.Count;
                result.Add(source with { Mark = source.Mark + "-" + (result.Count + 1).ToString("D" + pathWidth, CultureInfo.InvariantCulture), Quantity = 1, Segments = path, BarDistribution = null, SectionReference = null, SectionBars = [] });
            }
        }
        return result;
    }

    /// <summary>
    /// Wraps any angle into [0, 2π). −π/2 becomes 3π/2.
    /// </summary>
    internal static double NormaliseTurn(double angle) => ((angle % (Math.PI * 2)) + (Math.PI * 2)) % (Math.PI * 2);

    private readonly record struct Plane(double X, double Y, double K);
}
