/*
 * Describes one reinforced concrete beam and checks that its reinforcement can be built. Spans,
 * supports, section shape, longitudinal bar groups, stirrup zones and named cuts live in init-only
 * properties. Validate checks the plain numbers first, then the zones and bars, then calls
 * BuildSources to turn every bar group and zone into a bar curve document. It then checks those
 * paths for cover, flange depth, clearance between bar paths along the beam, and spacing at each
 * cut and between bar ends. Section checks locate bars through Intersections for heights and BarX
 * for lanes. BarY, BarX and SectionBarBounds read Zones.Max, so they need at least one zone.
 */
using System.Numerics;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public sealed partial record BeamDetailingPlan
{
    public BeamStockOptions Stock { get; init; } = new();
    /// <summary>
    /// Validate accepts only version 1 and throws NotSupportedException for any other value.
    /// </summary>
    public int Version { get; init; } = 1;
    /// <summary>
    /// Each new plan gets a fresh GUID in "N" format (32 hex digits, no hyphens). Validate only
    /// requires that it parses as a Guid.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Optional. When set it must parse as a Guid, and BuildSources copies it into every source
    /// document.
    /// </summary>
    public string? ElementId { get; init; }
    public string Name { get; init; } = "البلاطة 1 - قياس 1";
    /// <summary>
    /// Validate links this to the span count: ThreeSpan needs two or more spans, and SingleSpan or
    /// Cantilever needs exactly one.
    /// </summary>
    public string Scheme { get; init; } = SingleSpan;
    public string Section { get; init; } = Rectangular;
    public double WidthMm { get; init; } = 300;
    public double HeightMm { get; init; } = 500;
    /// <summary>
    /// The flange width and depth shape the outline and the bounds only when Section is not
    /// Rectangular.
    /// </summary>
    public double FlangeWidthMm { get; init; } = 600;
    public double FlangeDepthMm { get; init; } = 120;
    public double CoverMm { get; init; } = 30;
    /// <summary>
    /// Validate accepts only 1, 2, 5, 10, 20, 25, 50, 100 or 200. SectionPresentation passes it on
    /// as the detail scale.
    /// </summary>
    public int SectionScale { get; init; } = 20;
    /// <summary>
    /// Sets the floor for RequiredClearGap; the regulation minimum can only raise the gap above it.
    /// </summary>
    public double ClearGapMm { get; init; } = 25;
    public string SteelGrade { get; init; } = "275/500";
    /// <summary>
    /// The defaults give one 5000 mm span between two 300 mm supports, so LengthMm is 5600.
    /// Supports always has one more entry than Spans.
    /// </summary>
    public IReadOnlyList<BeamSpan> Spans { get; init; } = [new(5000)];
    public IReadOnlyList<BeamSupport> Supports { get; init; } =
        [new(300), new(300)];
    /// <summary>
    /// By default there is one group with default values plus a top-face group of two bars marked
    /// "2T12 A".
    /// </summary>
    public IReadOnlyList<BeamBarGroup> Bars { get; init; } =
        [new(), new() { Mark = "2T12 A", Face = TopFace, Count = 2 }];
    public IReadOnlyList<BeamStirrupZone> Zones { get; init; } = [new()];
    /// <summary>
    /// The default cut sits at 2800 mm, the middle of the default 5600 mm length.
    /// </summary>
    public IReadOnlyList<BeamCut> Cuts { get; init; } =
        [new(MiddleSection, 2800)];

    /// <summary>
    /// Checks every pair of bar groups for clashes along the beam, in elevation. If the groups'
    /// lanes are far enough apart across the width, they cannot touch anywhere along the beam.
    /// Otherwise their sampled centrelines must keep the elevation distance left after the lane
    /// offset is taken out. Each group's document is found by Slot equal to the group Id.
    /// </summary>
    private void ValidateContinuousClearance(
        IReadOnlyList<BeamSource> sources)
    {
        // Samples each path with a step of 0.01. A path that contains a counter-clockwise arc adds
        // 0.01 to the clearance it must keep; any other path adds nothing.
        var rows = Bars.Select(row =>
            {
                var document = sources.First(s => s.Slot == row.Id).Document;
                return (
                    row,
                    points: SlabBarSourcePlacement.Sample(document, 0.01),
                    allowance: document.Segments.Any(s =>
                        s.Kind == BarPathSegmentKind.ArcCounterClockwise)
                        ? 0.01
                        : 0.0);
            }).ToArray();
        for (int first = 0; first < rows.Length; first++)
            {
                for (int second = first + 1; second < rows.Length; second++)
                {
                    var (left, leftPoints, leftAllowance) = rows[first];
                    var (right, rightPoints, rightAllowance) = rows[second];
                    // Smallest distance across the width between any lane of one group and any
                    // lane of the other. Count is at least 1, so this value always ends finite.
                    double axisGap = double.PositiveInfinity;
                    for (int a = 0; a < left.Count; a++)
                    {
                        for (int b = 0; b < right.Count; b++)
                        {
                            axisGap = Math.Min(
                                axisGap,
                                Math.Abs(BarX(left, a) - BarX(right, b)));
                        }
                    }
                    // Distance the centres must keep: the mean of the two diameters plus the
                    // required clear gap. For 16 and 20 mm bars with a 25 mm gap this is 18 + 25 =
                    // 43.
                    double required = (left.DiameterMm +
                        right.DiameterMm) / 2 +
                        RequiredClearGap(
                            left.DiameterMm,
                            right.DiameterMm);
                    // When the lanes are at least the required distance apart across the width, no
                    // position along the beam can bring the bars closer.
                    if (axisGap >= required)
                    {
                        continue;
                    }
                    // By Pythagoras, the width offset already supplies part of the distance, so
                    // the centrelines need only the rest in elevation. With required 43 and
                    // axisGap 30, this gives sqrt(1849 - 900), about 30.8. With axisGap 0 it gives
                    // the full 43.
                    double nominalClearance = Math.Sqrt(
                        required * required - axisGap * axisGap) +
                            leftAllowance + rightAllowance;
                    // Counts the segment pairs as long so the product cannot overflow int. More
                    // than 20 million pairs stops validation with the complexity message.
                    long pairs = (long)(leftPoints.Count - 1) *
                        (rightPoints.Count - 1);
                    if (pairs > 20_000_000)
                    {
                        throw new ArgumentException(
                            AppText.SlabBarComplexityMessage);
                    }
                    for (int a = 1; a < leftPoints.Count; a++)
                    {
                        for (int b = 1; b < rightPoints.Count; b++)
                        {
                            // The 1e-6 tolerance keeps paths that sit exactly at the limit from
                            // being rejected.
                            if (SegmentDistance(
                                    leftPoints[a - 1], leftPoints[a],
                                    rightPoints[b - 1], rightPoints[b]) <
                                nominalClearance - 0.000001)
                            {
                                throw new ArgumentException(
                                    $"تتقاطع الأقطار الاسمية بين {left.Mark} و{right.Mark}");
                            }
                        }
                    }
                }
            }
    }

    /// <summary>
    /// Shortest distance between segments a–b and c–d. It returns zero when they cross or touch.
    /// Otherwise it returns the smallest of the four endpoint-to-segment distances, because for
    /// segments that do not cross the minimum lies at an endpoint.
    /// </summary>
    private static double SegmentDistance(
        Point2 a, Point2 b, Point2 c, Point2 d)
    {
        // z component of (q - p) × (v - p). Its sign tells which side of the line p→q the point v
        // lies on, and zero means collinear.
        double Cross(Point2 p, Point2 q, Point2 v) =>
            (q.X - p.X) * (v.Y - p.Y) - (q.Y - p.Y) * (v.X - p.X);
        // Distance from p to the segment q–v. The projection parameter is clamped to [0, 1], and a
        // zero-length segment measures to q.
        double PointDistance(Point2 p, Point2 q, Point2 v)
        {
            double dx = v.X - q.X;
            double dy = v.Y - q.Y;
            double denom = dx * dx + dy * dy;
            double parameter = denom == 0
                ? 0
                : Math.Clamp(
                    ((p.X - q.X) * dx + (p.Y - q.Y) * dy) / denom,
                    0,
                    1);
            return p.DistanceTo(new Point2(
                q.X + parameter * dx,
                q.Y + parameter * dy));
        }
        // The bounding-box test keeps collinear but separate segments from counting as crossing,
        // since both cross products are zero for them. Each straddle test then requires the
        // endpoints of one segment to lie on opposite sides of the other, or on it.
        bool overlap =
            Math.Max(a.X, b.X) >= Math.Min(c.X, d.X) &&
            Math.Max(c.X, d.X) >= Math.Min(a.X, b.X) &&
            Math.Max(a.Y, b.Y) >= Math.Min(c.Y, d.Y) &&
            Math.Max(c.Y, d.Y) >= Math.Min(a.Y, b.Y) &&
            Cross(a, b, c) * Cross(a, b, d) <= 0 &&
            Cross(c, d, a) * Cross(c, d, b) <= 0;
        return overlap
            ? 0
            : Math.Min(
                Math.Min(
                    PointDistance(a, c, d),
                    PointDistance(b, c, d)),
                Math.Min(
                    PointDistance(c, a, b),
                    PointDistance(d, a, b)));
    }

    /// <summary>
    /// Compares two curve documents through their bending schedule entries, with BarDistribution
    /// cleared first so distribution data cannot affect the result. Each Build call gets a one-item
    /// list and takes its only entry.
    /// </summary>
    public static bool SamePositionShape(
        BarCurveDocument a, BarCurveDocument b)
    {
        var first = BarBendingSchedule.Build([
            a with { BarDistribution = null },
        ])[0];
        var second = BarBendingSchedule.Build([
            b with { BarDistribution = null },
        ])[0];
        return ReinforcementDetailing.Compatible(first, second);
    }

    /// <summary>
    /// Pairs the sheet scale given by the caller with this plan's SectionScale as the detail scale.
    /// </summary>
    public DetailScalePlan SectionPresentation(int sheetScale) =>
        new()
        {
            SheetScale = sheetScale,
            DetailScale = SectionScale,
        };

    /// <summary>The clear length of every span plus the width of every support.</summary>
    public double LengthMm =>
        Spans.Sum(s => s.ClearLengthMm) + Supports.Sum(s => s.WidthMm);

    /// <summary>
    /// Walks along the beam from the inner face of the first support. Each span starts at x, and x
    /// then skips the span and the next support. The defaults give one span, (300, 5300). It reads
    /// Supports[i + 1], so it relies on Validate's rule that there is one more support than spans.
    /// </summary>
    public IReadOnlyList<(double StartMm, double EndMm)> ClearSpans()
    {
        var result = new List<(double StartMm, double EndMm)>();
        double x = Supports[0].WidthMm;
        for (int i = 0; i < Spans.Count; i++)
        {
            result.Add((x, x + Spans[i].ClearLengthMm));
            x += Spans[i].ClearLengthMm + Supports[i + 1].WidthMm;
        }
        return result;
    }

    /// <summary>
    /// Section polygon with its origin at the bottom-left corner of the web, listed
    /// counter-clockwise. A flange that is as wide as the web, within 1e-6, is drawn as a
    /// rectangle.
    /// </summary>
    public IReadOnlyList<Point2> SectionOutline()
    {
        double width = WidthMm, height = HeightMm;
        bool rect = Section == Rectangular ||
            Math.Abs(FlangeWidthMm - WidthMm) < 0.000001;
        if (rect)
        {
            return [new Point2(0, 0), new Point2(width, 0),
                new Point2(width, height), new Point2(0, height)];
        }
        // A T section centres the flange over the web, so the flange can reach negative X. Other
        // flanged sections start the flange at x = 0. With the default 300 web and a 600 flange, a
        // T gives left = -150 and right = 450.
        double left = Section == TSection ? (width - FlangeWidthMm) / 2 : 0;
        double right = left + FlangeWidthMm;
        // Y where the web meets the underside of the flange; with the defaults, 500 - 120 = 380.
        double stemTop = height - FlangeDepthMm;
        return [
            new Point2(0, 0), new Point2(width, 0), new Point2(width, stemTop),
            new Point2(right, stemTop), new Point2(right, height),
            new Point2(left, height), new Point2(left, stemTop),
            new Point2(0, stemTop)
        ];
    }

    /// <summary>
    /// Largest link diameter among the zones that cover the station, within 1e-6. When no zone
    /// covers it, falls back to the largest diameter of all zones. An empty Zones list makes Max
    /// throw.
    /// </summary>
    public double LinkDiameterAt(double station) =>
        Zones.Where(z => z.StartMm <= station + 0.000001 &&
            z.EndMm >= station - 0.000001).Select(z => z.DiameterMm)
            .DefaultIfEmpty(Zones.Max(z => z.DiameterMm)).Max();

    /// <summary>
    /// Height of a group's centreline from the bottom of the section. It steps in from the relevant
    /// face by cover, the largest link diameter, half the bar and any layer offset.
    /// </summary>
    public double BarY(BeamBarGroup row)
    {
        // Example: cover 30, largest link 10, bar 16 and offset 0 give 30 + 10 + 8 = 48 from the
        // face.
        double firstLayer = CoverMm +
            Zones.Max(z => z.DiameterMm) + row.DiameterMm / 2 +
            row.LayerOffsetMm;
        // Top bars measure down from HeightMm, so the example above puts the centreline at 500 -
        // 48 = 452.
        if (row.Face == TopFace)
        {
            return HeightMm - firstLayer;
        }
        // Bottom bars measure up from 0 in the web. In the flange they measure up from the flange
        // underside at HeightMm - FlangeDepthMm.
        return (row.SectionRegion == FlangeRegion
            ? HeightMm - FlangeDepthMm : 0) + firstLayer;
    }

    /// <summary>
    /// X of one lane across the section. A positive SectionPitchMm is used as given. Otherwise the
    /// pitch is the bar diameter plus the required gap between two such bars.
    /// </summary>
    public double BarX(BeamBarGroup row, int lane)
    {
        var (left, right) = SectionBarBounds(row);
        double pitch = row.SectionPitchMm > 0
            ? row.SectionPitchMm
            : row.DiameterMm + RequiredClearGap(
                row.DiameterMm, row.DiameterMm);
        double span = (row.Count - 1) * pitch;
        // Center, Start and End pack the lanes at that pitch against the middle, the left bound or
        // the right bound. Any other layout spreads the lanes evenly from bound to bound and
        // centres a single bar. Example with bounds 48..252 and 3 lanes: the even spread gives 48,
        // 150 and 252, and Center with pitch 41 gives 109, 150 and 191.
        double start = row.SectionLayout switch
        {
            SectionBarLayoutCenter => (left + right) / 2 - span / 2 +
                lane * pitch,
            SectionBarLayoutStart => left + lane * pitch,
            SectionBarLayoutEnd => right - span + lane * pitch,
            _ => row.Count == 1 ? (left + right) / 2 :
                left + (right - left) * lane / (row.Count - 1),
        };
        // SectionOffsetMm then shifts every lane of the group by the same amount.
        return start + row.SectionOffsetMm;
    }

    /// <summary>
    /// Splits a zone into equal intervals no longer than its spacing and returns every station,
    /// both ends included. A zone from 0 to 1000 at 150 spacing needs ceil(6.67) = 7 intervals,
    /// giving 8 stations about 142.86 apart.
    /// </summary>
    public IReadOnlyList<double> Stations(BeamStirrupZone zone)
    {
        double length = zone.EndMm - zone.StartMm;
        // Subtracting 1e-10 keeps an exact multiple, such as 1000 at spacing 250, from gaining an
        // extra interval through rounding.
        int intervals = (int)Math.Ceiling(length / zone.SpacingMm - 0.0000000001);
        // Fewer than one interval, which happens when the zone has no positive length, or 5000 or
        // more intervals is rejected.
        if (intervals < 1 || intervals >= 5000)
            throw new ArgumentException(AppText.BeamStirrupCountError);
        return Enumerable.Range(0, intervals + 1)
            .Select(i => zone.StartMm + length * i / intervals).ToArray();
    }

    /// <summary>
    /// Throws on the first rule the plan breaks and otherwise returns normally. The order matters:
    /// single values are checked before LengthMm, the lists and the built paths rely on them.
    /// </summary>
    public void Validate()
    {
        switch (SectionScale)
        {
            case 1 or 2 or 5 or 10 or 20 or 25 or 50 or 100 or 200: break;
            default: throw new ArgumentException(AppText.InvalidBeamSectionScale);
        }
        if (Version != 1)
            throw new NotSupportedException(AppText.UnsupportedBeamPlanVersion);
        if (!Guid.TryParse(Id, out _) ||
            (ElementId is not null && !Guid.TryParse(ElementId, out _)))
        {
            throw new ArgumentException(AppText.BeamElementIdentityError);
        }
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 100)
            throw new ArgumentException(AppText.BeamNameError);
        if (Scheme is not (SingleSpan or ThreeSpan or Cantilever) ||
            Section is not (Rectangular or TSection or IBeam))
        {
            throw new ArgumentException(AppText.BeamIdentityError);
        }
        if (SteelGrade is not ("240/360" or "275/500" or "400/600"))
            throw new ArgumentException(AppText.UnsupportedBeamSteelGrade);
        RegulationAuthority.RequireCover(CoverMm);
        // The finite check has to come first: NaN compares false against every bound, so it would
        // pass the range patterns below.
        foreach (double value in new[] { WidthMm, HeightMm, FlangeWidthMm,
            FlangeDepthMm, CoverMm, ClearGapMm })
        {
            if (!double.IsFinite(value))
                throw new ArgumentException(AppText.BeamDimensionsError);
        }
        if (WidthMm is < 100 or > 10000 || HeightMm is < 100 or > 10000 ||
            CoverMm is < 0 or > 500 || ClearGapMm is < 0 or > 500)
        {
            throw new ArgumentException(AppText.BeamDimensionRangeError);
        }
        // The flange must be at least as wide as the web, at most 20000 mm wide, and shallower
        // than the whole section. These rules apply only to flanged sections.
        if (Section != Rectangular &&
            (FlangeWidthMm < WidthMm || FlangeWidthMm > 20000 ||
             FlangeDepthMm <= 0 || FlangeDepthMm >= HeightMm))
        {
            throw new ArgumentException(AppText.BeamSectionError);
        }
        // Allows 1 to 20 spans, each with a clear length from 100 to 100000 mm, and exactly one
        // more support than spans. A null Spans list fails the property pattern.
        if (Spans is not { Count: >= 1 and <= 20 } ||
            Supports is null || Supports.Count != Spans.Count + 1 ||
            Spans.Any(s => s is null || !double.IsFinite(s.ClearLengthMm) ||
                s.ClearLengthMm is < 100 or > 100000))
        {
            throw new ArgumentException(AppText.BeamSpanLayoutError);
        }
        if ((Scheme != ThreeSpan && Spans.Count != 1) ||
            (Scheme == ThreeSpan && Spans.Count < 2))
        {
            throw new ArgumentException(AppText.BeamSchemeSpanMismatch);
        }
        // Support widths range from 0 to 10000, and every support except the last must be wider
        // than zero. The last support must be exactly zero for a Cantilever, which marks the free
        // end, and positive for other schemes.
        if (Supports.Any(s => s is null || !double.IsFinite(s.WidthMm) ||
            s.WidthMm is < 0 or > 10000) || Supports[0].WidthMm <= 0.0 ||
            Supports.Take(Supports.Count - 1).Any(s => s.WidthMm <= 0) ||
            (Scheme == Cantilever
                ? Supports[^1].WidthMm != 0
                : Supports[^1].WidthMm <= 0))
        {
            throw new ArgumentException(AppText.BeamSupportError);
        }
        // Caps the total length at 1,000,000 mm, which is 1 km.
        if (LengthMm > 1000000)
            throw new ArgumentException(AppText.BeamLengthError);
        // The detailed checks run only when all three lists are present and within their counts
        // and Bars and Zones hold no nulls. Otherwise the else branch rejects the plan.
        if (Bars is { Count: >= 1 and <= 100 } &&
            !Bars.Any(b => b is null) &&
            Zones is { Count: >= 1 and <= 100 } &&
            !Zones.Any(z => z is null) &&
            Cuts is { Count: >= 1 and <= 50 })
        {
            // Both sets are shared by zones and bars, so a zone and a bar cannot share an id or a
            // mark. Ids must parse as Guids and are compared exactly, while marks are compared
            // without regard to case.
            var ids = new HashSet<string>();
            var marks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Unique(string id, string mark)
            {
                if (!Guid.TryParse(id, out _) || !ids.Add(id))
                    throw new ArgumentException(AppText.BeamIdentifierError);
                if (string.IsNullOrWhiteSpace(mark) || mark.Length > 100 ||
                    !marks.Add(mark))
                {
                    throw new ArgumentException(AppText.BeamMarkError);
                }
            }
            ValidateFlangeInputs();
            // Zones are visited in order of start, so each zone may begin where the previous one
            // ended, within 1e-6, but not earlier. Across all zones, the station total may not
            // exceed 20000.
            double previousEnd = -1;
            int stationTotal = 0;
            foreach (var z in Zones.OrderBy(z => z.StartMm))
            {
                Unique(z.Id, z.Mark);
                foreach (double value in new[] { z.StartMm, z.EndMm,
                    z.SpacingMm, z.DiameterMm })
                {
                    if (!double.IsFinite(value))
                        throw new ArgumentException(AppText.BeamZoneNumberError);
                }
                // A zone must stay within cover plus half its link diameter of both beam ends and
                // have positive length. Its spacing must be at least 10, its diameter from 4 to
                // 50, and its hook 90, 135 or 180 degrees.
                if (z.StartMm < CoverMm + z.DiameterMm / 2 ||
                    z.EndMm > LengthMm - CoverMm - z.DiameterMm / 2 ||
                    z.EndMm <= z.StartMm || z.StartMm < previousEnd - 0.000001 ||
                    z.SpacingMm < 10 || z.DiameterMm is < 4 or > 50 ||
                    z.HookDegrees is not (90 or 135 or 180))
                {
                    throw new ArgumentException(AppText.BeamZoneRangeError);
                }
                previousEnd = z.EndMm;
                stationTotal += Stations(z).Count;
                if (stationTotal > 20000)
                    throw new ArgumentException(AppText.BeamAutomaticStirrupLimit);
                // An edited stirrup shape must agree with the zone's diameter and the plan's
                // cover. If it carries a beam section, that section must also match the plan's
                // width and height within 1e-6.
                if (z.EditedShape is { } zoneEdit &&
                    (zoneEdit.DiameterMm != z.DiameterMm ||
                     zoneEdit.BeamSection is { } section &&
                     (Math.Abs(section.WidthMm - WidthMm) > 0.000001 ||
                      Math.Abs(section.HeightMm - HeightMm) > 0.000001) ||
                     zoneEdit.NominalCoverMm != CoverMm))
                {
                    throw new ArgumentException(AppText.BeamZoneEditMismatch);
                }
            }
            foreach (var row in Bars)
            {
                Unique(row.Id, row.Mark);
                foreach (double value in new[] { row.StartMm, row.EndMm,
                    row.DiameterMm, row.LayerOffsetMm })
                {
                    if (!double.IsFinite(value))
                        throw new ArgumentException(AppText.BeamNumberError);
                }
                // Each bar group needs a valid face, 1 to 100 bars, a diameter from 4 to 50, and a
                // run inside the cover at both ends. Its layer offset cannot be negative, and each
                // hook must be 0, 90, 135 or 180 degrees.
                if (row.Face is not (TopFace or BottomFace) ||
                    row.Count is < 1 or > 100 ||
                    row.DiameterMm is < 4 or > 50 ||
                    row.StartMm < CoverMm || row.EndMm > LengthMm - CoverMm ||
                    row.EndMm <= row.StartMm || row.LayerOffsetMm < 0 ||
                    row.StartHook is not (0 or 90 or 135 or 180) ||
                    row.EndHook is not (0 or 90 or 135 or 180))
                {
                    throw new ArgumentException(AppText.BeamBarRangeError);
                }
                if (row.EditedShape is { } barEdit &&
                    barEdit.DiameterMm != row.DiameterMm)
                {
                    throw new ArgumentException(AppText.BeamBarEditMismatch);
                }
                BeamBarPlacement.ValidateReference(this, row);
                // The section layout fields are checked before BarX uses them in the lane checks
                // below.
                if (row.SectionLayout is not (SectionBarLayoutAuto or
                        SectionBarLayoutCenter or SectionBarLayoutStart or
                        SectionBarLayoutEnd) ||
                    !double.IsFinite(row.SectionPitchMm) ||
                    row.SectionPitchMm < 0 ||
                    !double.IsFinite(row.SectionOffsetMm))
                {
                    throw new ArgumentException(
                        $"{AppText.BeamBarError}: {row.Mark} {AppText.BeamSectionLayoutError}");
                }
                if (row.SectionRegion is not (WebRegion or FlangeRegion))
                    throw new ArgumentException(AppText.BeamSectionRegionError);
                // Every lane must lie within the region's bounds. Only the first two lanes are
                // compared for clear gap, because every layout spaces the lanes evenly.
                var (left, right) = SectionBarBounds(row);
                double requiredClearGap = RequiredClearGap(
                    row.DiameterMm, row.DiameterMm);
                if (Enumerable.Range(0, row.Count).Any(
                        lane => BarX(row, lane) < left - 0.000001 ||
                        BarX(row, lane) > right + 0.000001) ||
                    row.Count > 1 && BarX(row, 1) - BarX(row, 0) -
                        row.DiameterMm < requiredClearGap - 0.000001)
                {
                    throw new ArgumentException(
                        $"{AppText.BeamBarError}: {row.Mark} " +
                        $"{AppText.BeamBarLaneRegion}{row.SectionRegion}" +
                        $"{AppText.BeamBarLaneClearGap}" +
                        $"{requiredClearGap.ToString(AppText.NumberFormat)}" +
                        $"{AppText.BeamBarLaneSuffix}");
                }
                // Checks each lane against the section outline, and flange lanes against the
                // flange depth.
                foreach (int lane in Enumerable.Range(0, row.Count))
                {
                    ValidateSectionBar(
                        row,
                        new Point2(BarX(row, lane), BarY(row)),
                        row.DiameterMm);
                }
                // The centreline height must leave at least cover plus half the bar above the
                // bottom and below the top.
                if (BarY(row) < CoverMm + row.DiameterMm / 2 ||
                    BarY(row) > HeightMm - CoverMm - row.DiameterMm / 2)
                {
                    throw new ArgumentException(
                        $"{AppText.BeamBarError}: {row.Mark} {AppText.BeamBarHeightError}");
                }
            }
            // Cut names must be 1 to 30 characters and unique without regard to case. Stations
            // must lie within [0, LengthMm], and each Id must be a unique Guid string.
            if (Cuts.Any(c => c is null || string.IsNullOrWhiteSpace(c.Name) ||
                    c.Name.Length > 30 || !double.IsFinite(c.StationMm) ||
                    c.StationMm < 0 || c.StationMm > LengthMm) ||
                Cuts.Select(c => c.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() != Cuts.Count ||
                Cuts.Any(c => c.Id is null || !Guid.TryParse(c.Id, out _)) ||
                Cuts.Select(c => c.Id).Distinct().Count() != Cuts.Count)
            {
                throw new ArgumentException(AppText.BeamCutError);
            }
            // Sources are built only after the groups and zones pass, since hook trimming and the
            // stirrup stations depend on those checks.
            var sources = BuildSources();
            foreach (var source in sources)
            {
                source.Document.Validate();
                // Stirrup paths lie in the section plane, so their X is limited by WidthMm.
                // Longitudinal paths lie along the beam and are limited by LengthMm. Both must
                // keep cover in Y.
                double limit = source.Document.ReinforcementRole ==
                    ReinforcementRoles.Stirrup ? WidthMm : LengthMm;
                foreach (var point in SteelEnvelopePoints(
                    source.Document.Segments, source.Document.DiameterMm))
                {
                    if (point.X < CoverMm - 0.00001 ||
                        point.X > limit - CoverMm + 0.00001 ||
                        point.Y < CoverMm - 0.00001 ||
                        point.Y > HeightMm - CoverMm + 0.00001)
                    {
                        throw new ArgumentException(
                            $"{AppText.BeamBarError}: {source.Document.Mark} " +
                            $"{AppText.BeamCoverError}");
                    }
                }
            }
            // Flange bars must keep the whole steel surface of their path between the flange
            // underside plus cover and the top less cover.
            foreach (var row in Bars.Where(
                b => b.SectionRegion == FlangeRegion))
            {
                var source = sources.First(s => s.Slot == row.Id);
                foreach (var point in SteelEnvelopePoints(
                    source.Document.Segments, row.DiameterMm))
                {
                    if (point.Y < HeightMm - FlangeDepthMm + CoverMm - 0.00001 ||
                        point.Y > HeightMm - CoverMm + 0.00001)
                    {
                        throw new ArgumentException(
                            $"{AppText.BeamBarError}: {row.Mark} " +
                            $"{AppText.BeamFlangeCoverError}");
                    }
                }
            }
            ValidateContinuousClearance(sources);
            foreach (var cut in Cuts)
            {
                CheckSectionSpacing(cut.StationMm, sources);
            }
            // Beyond the named cuts, spacing is checked midway between each pair of consecutive
            // distinct bar ends, so each stretch where the set of bars stays the same gets
            // checked. Bars at 100–3000 and 1500–5000 give ends 100, 1500, 3000 and 5000, and
            // checks at 800, 2250 and 4000.
            var stations = Bars.SelectMany(b => new[] { b.StartMm, b.EndMm })
                .Distinct()
                .OrderBy(x => x)
                .ToArray();
            for (int pair = 1; pair < stations.Length; pair++)
            {
                CheckSectionSpacing(
                    (stations[pair - 1] + stations[pair]) / 2, sources);
            }
        }
        else
        {
            throw new ArgumentException(AppText.BeamStructuredInputRequired);
        }
    }

    /// <summary>
    /// Builds one source per bar group, in Bars order, then one per zone, in order of start. Each
    /// source's Slot is the group or zone Id. unitMm becomes the document's drawing unit. Only
    /// stirrup sources carry stations.
    /// </summary>
    public IReadOnlyList<BeamSource> BuildSources(double unitMm = 1)
    {
        // Defaults shared by newly generated bar and stirrup documents. These include schema
        // version 2 and the fingerprint of the current regulation rules.
        BarCurveDocument BaseSource(
            string id, string mark, double diameter, int count, string role,
            IReadOnlyList<BarPathSegment> segments) =>
            new()
            {
                SchemaVersion = 2,
                EntityId = id,
                Mark = mark,
                DiameterMm = diameter,
                Quantity = count,
                RegulationsRevision = RegulationRules.Current.Fingerprint(),
                SteelGrade = SteelGrade,
                Segments = segments,
                DrawingUnitMm = unitMm,
                ReinforcementRole = role,
                ElementId = ElementId,
                ElementGroup = Name,
                NominalCoverMm = CoverMm,
                StandardEdition = AppText.BeamStandardEdition,
                Description = Name + AppText.BeamDescriptionSuffix,
            };
        var sources = new List<BeamSource>();
        foreach (var row in Bars)
        {
            // Bend centreline radius, (mandrel + d) / 2, plus half a bar. The straight run is
            // shortened by this at each hooked end. Example: if the mandrel were 64 for d = 16,
            // the run would be cut by 40 + 8 = 48 at that end.
            double mandrel = (RegulationRules.Current
                .MandrelDiameterMm(row.DiameterMm) +
                row.DiameterMm) / 2 + row.DiameterMm / 2;
            double start = row.StartMm + (row.StartHook == 0 ? 0 : mandrel);
            double end = row.EndMm - (row.EndHook == 0 ? 0 : mandrel);
            // Hooks that use up the whole run leave no straight body, so the plan is rejected.
            if (end <= start)
                throw new ArgumentException(AppText.BeamHookRunError);
            var body = new[] { new BarPathSegment
            {
                Kind = BarPathSegmentKind.Line,
                StartMm = new Point2(start, BarY(row)),
                EndMm = new Point2(end, BarY(row)),
            }};
            // Hook shaping mirrors the start hook for bottom bars and the end hook for top bars.
            var shaped = BarEndHookEditor.Build(
                body, row.DiameterMm, row.StartHook,
                row.EndHook, row.Face != TopFace, row.Face == TopFace,
                ReinforcementRoles.LongitudinalBar);
            // An edited shape replaces the generated path, but it still takes the group's diameter
            // and count.
            var document = row.EditedShape is null
                ? BaseSource(row.Id, row.Mark, row.DiameterMm, row.Count,
                    ReinforcementRoles.LongitudinalBar, shaped) with
                {
                    StartHookDegrees = row.StartHook,
                    FinishHookDegrees = row.EndHook,
                    HookDetailingRole = ReinforcementRoles.LongitudinalBar,
                }
                : row.EditedShape with
                {
                    DiameterMm = row.DiameterMm,
                    Quantity = row.Count,
                };
            // Identity, cover, grade and role are set again on both kinds of document, so an
            // edited shape follows the plan's current values. Distribution and section references
            // are cleared.
            document = document with
            {
                EntityId = row.Id,
                Mark = row.Mark,
                DrawingUnitMm = unitMm,
                ElementId = ElementId,
                ElementGroup = Name,
                NominalCoverMm = CoverMm,
                SteelGrade = SteelGrade,
                Quantity = row.Count,
                ReinforcementRole = ReinforcementRoles.LongitudinalBar,
                BarDistribution = null,
                Distribution = null,
                SectionReference = null,
                SectionBars = [],
            };
            sources.Add(new(row.Id, document, Array.Empty<double>()));
        }
        // Stations are keyed by value rounded to 1e-6 mm. A station shared by two abutting zones
        // therefore goes only to the zone that starts first. For zones at 100–1000 and 1000–2000,
        // the station at 1000 belongs to the first zone. A zone left with no stations of its own
        // is rejected.
        var seen = new HashSet<long>();
        foreach (var zone in Zones.OrderBy(z => z.StartMm))
        {
            var stations = Stations(zone)
                .Where(x => seen.Add((long)Math.Round(x * 1000000)))
                .ToArray();
            if (stations.Length == 0)
                throw new ArgumentException(AppText.BeamOverlappingStirrups);
            // The stirrup body is drawn inside the cover, (WidthMm - 2·cover) by (HeightMm -
            // 2·cover). It is then moved by (cover, cover) into section coordinates.
            var shape = new StirrupShapeParameters
            {
                Shape = Rectangular,
                WidthMm = WidthMm - 2 * CoverMm,
                HeightMm = HeightMm - 2 * CoverMm,
                MirrorHorizontally = true,
            };
            var mirrors = StirrupShapeFactory.DefaultMirrors(shape);
            var basePath = BarEndHookEditor.Build(
                StirrupShapeFactory.Body(shape, zone.DiameterMm),
                zone.DiameterMm, zone.HookDegrees, zone.HookDegrees,
                mirrors.MirrorStart, mirrors.MirrorEnd,
                ReinforcementRoles.Stirrup);
            StirrupShapeFactory.ValidateHookEnvelope(
                shape, zone.DiameterMm, basePath, mirrors.MirrorStart,
                mirrors.MirrorEnd);
            var path = StirrupShapeFactory.Transform(
                basePath, new Point2(CoverMm, CoverMm), 0);
            // An edited stirrup shape is used whole, apart from the fields reset below. These
            // include the diameter and a quantity equal to the number of stations this zone kept.
            var document = zone.EditedShape is null
                ? BaseSource(zone.Id, zone.Mark, zone.DiameterMm, stations.Length,
                    ReinforcementRoles.Stirrup, path) with
                {
                    StirrupShape = shape,
                    BeamSection = new BeamSectionParameters(
                        WidthMm, HeightMm),
                    StartHookDegrees = zone.HookDegrees,
                    FinishHookDegrees = zone.HookDegrees,
                    HookDetailingRole = ReinforcementRoles.Stirrup,
                }
                : zone.EditedShape;
            document = document with
            {
                EntityId = zone.Id,
                Mark = zone.Mark,
                DrawingUnitMm = unitMm,
                ElementId = ElementId,
                ElementGroup = Name,
                SteelGrade = SteelGrade,
                DiameterMm = zone.DiameterMm,
                Quantity = stations.Length,
                ReinforcementRole = ReinforcementRoles.Stirrup,
                Distribution = null,
                BarDistribution = null,
                ShowBeamOutline = false,
                SectionBars = [],
            };
            sources.Add(new(zone.Id, document, stations));
        }
        return sources;
    }

    /// <summary>
    /// Places bars at one station along the beam. The vertical line at that station crosses each
    /// group's path at one or more heights, and each height yields one point per lane at BarX.
    /// Stirrups are not included. When no sources are passed, it builds them.
    /// </summary>
    public IReadOnlyList<BeamSectionPoint> SectionPoints(
        double station, IReadOnlyList<BeamSource>? sources = null)
    {
        sources ??= BuildSources();
        var points = new List<BeamSectionPoint>();
        foreach (var row in Bars)
        {
            var source = sources.First(s => s.Slot == row.Id);
            var yValues = Intersections(source.Document.Segments, station);
            foreach (double y in yValues)
            {
                for (int lane = 0; lane < row.Count; lane++)
                {
                    points.Add(new BeamSectionPoint(row.Id, row.Mark,
                        row.DiameterMm, new Point2(BarX(row, lane), y)));
                }
            }
        }
        return points;
    }

    /// <summary>
    /// Checks the bars cut at a station. It allows at most 200 points, checks each point's cover
    /// above and below, checks each point against its region, outline and flange links, and then
    /// checks the clear gap for every pair of points.
    /// </summary>
    private void CheckSectionSpacing(
        double station, IReadOnlyList<BeamSource> sources)
    {
        var points = SectionPoints(station, sources);
        if (points.Count > 200)
            throw new ArgumentException(AppText.BeamSectionSpacingLimit);
        foreach (var point in points)
        {
            if (point.Centre.Y - point.DiameterMm / 2 < CoverMm - 0.00001 ||
                point.Centre.Y + point.DiameterMm / 2 >
                    HeightMm - CoverMm + 0.00001)
            {
                throw new ArgumentException(
                    $"{AppText.BeamSectionSpacingError}" +
                    $"{station.ToString(AppText.NumberFormat)}" +
                    $"{AppText.BeamSectionCoverSuffix}");
            }
        }
        foreach (var point in points)
        {
            // Finds each point's group again by its Slot, because the section and link checks need
            // the group's region and bounds.
            var row = Bars.First(b => b.Id == point.Slot);
            ValidateSectionBar(row, point.Centre, point.DiameterMm);
            ValidateFlangeLinkClearance(
                row, point.Centre, point.DiameterMm, station, sources);
        }
        for (int first = 0; first < points.Count; first++)
        {
            for (int second = first + 1; second < points.Count; second++)
            {
                var a = points[first].Centre;
                if (a.DistanceTo(points[second].Centre) <
                    (points[first].DiameterMm + points[second].DiameterMm) /
                    2 + RequiredClearGap(
                        points[first].DiameterMm,
                        points[second].DiameterMm) - 0.00001)
                {
                    throw new ArgumentException(
                        $"{AppText.BeamSectionSpacingError}" +
                        $"{station.ToString(AppText.NumberFormat)}" +
                        $"{AppText.BeamSectionClearanceSuffix}");
                }
            }
        }
    }

    /// <summary>
    /// Returns points on the steel surface that bound a path. For a line, both ends are offset by
    /// ±radius along its normal. For an arc, it uses the inner and outer radius at the arc's ends
    /// and at each axis angle the arc sweeps through. These are the points where the arc reaches
    /// its extremes in X and Y.
    /// </summary>
    public static IReadOnlyList<Point2> SteelEnvelopePoints(
        IReadOnlyList<BarPathSegment> path, double diameter)
    {
        // Wraps an angle into [0, 2π) so sweep lengths can be compared without sign trouble.
        double Positive(double value) =>
            (value % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        var points = new List<Point2>();
        double radius = diameter / 2;
        foreach (var segment in path)
        {
            if (segment.Kind == BarPathSegmentKind.Line)
            {
                double length = segment.StartMm.DistanceTo(segment.EndMm);
                double nx = -(segment.EndMm.Y - segment.StartMm.Y) /
                    length * radius;
                double ny = (segment.EndMm.X - segment.StartMm.X) /
                    length * radius;
                foreach (var p in new[] { segment.StartMm, segment.EndMm })
                {
                    points.Add(new Point2(p.X + nx, p.Y + ny));
                    points.Add(new Point2(p.X - nx, p.Y - ny));
                }
                continue;
            }
            var centre = segment.CenterMm!.Value;
            double centreRadius = centre.DistanceTo(segment.StartMm);
            double start = Math.Atan2(
                segment.StartMm.Y - centre.Y,
                segment.StartMm.X - centre.X);
            double end = Math.Atan2(
                segment.EndMm.Y - centre.Y,
                segment.EndMm.X - centre.X);
            foreach (double boundary in
                new[] { start, end, 0, Math.PI / 2, Math.PI, -Math.PI / 2 })
            {
                // A counter-clockwise arc measures the sweep from its start in the
                // counter-clockwise direction, and a clockwise arc measures it the other way. The
                // 1e-8 margin keeps the end angles inside the sweep.
                bool inside = segment.CounterClockwise
                    ? Positive(boundary - start) <= Positive(end - start) + 1e-8
                    : Positive(start - boundary) <= Positive(start - end) + 1e-8;
                if (!inside) continue;
                foreach (double delta in new[] { centreRadius - radius,
                    centreRadius + radius })
                {
                    points.Add(new Point2(
                        centre.X + delta * Math.Cos(boundary),
                        centre.Y + delta * Math.Sin(boundary)));
                }
            }
        }
        return points;
    }

    /// <summary>
    /// Heights at which a path crosses the vertical line at x. Vertical line segments are skipped.
    /// A line counts when its parameter t lies within [0, 1], within 1e-8. Example:
    /// (0,48)–(1000,48) at x = 250 gives t = 0.25 and y = 48.
    /// </summary>
    public static IReadOnlyList<double> Intersections(
        IReadOnlyList<BarPathSegment> path, double x)
    {
        double Positive(double value) =>
            (value % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        var result = new List<double>();
        // Drops heights within 1e-5 of one already found, so a joint shared by two segments or a
        // tangent arc gives one point.
        void Add(double y)
        {
            if (!result.Any(v => Math.Abs(v - y) < 0.00001)) result.Add(y);
        }
        foreach (var segment in path)
        {
            if (segment.Kind == BarPathSegmentKind.Line)
            {
                double dx = segment.EndMm.X - segment.StartMm.X;
                if (Math.Abs(dx) < 1e-8) continue;
                double t = (x - segment.StartMm.X) / dx;
                if (!(t >= -1e-8 && t <= 1.00000001)) continue;
                Add(segment.StartMm.Y + t * (segment.EndMm.Y -
                    segment.StartMm.Y));
                continue;
            }
            if (segment.CenterMm is not { } centre) continue;
            double radius = centre.DistanceTo(segment.StartMm);
            // The circle meets the line where (y - cy)² equals r² minus the squared distance from
            // the centre to x. A slightly negative result is treated as tangent.
            double discriminant = radius * radius - (x - centre.X) *
                (x - centre.X);
            if (discriminant < -0.0000001) continue;
            double start = Math.Atan2(segment.StartMm.Y - centre.Y,
                segment.StartMm.X - centre.X);
            double end = Math.Atan2(segment.EndMm.Y - centre.Y,
                segment.EndMm.X - centre.X);
            // Both roots are tried, and each is kept only if its angle lies within the arc's
            // sweep.
            foreach (double y in new[] { centre.Y + Math.Sqrt(Math.Max(
                0, discriminant)), centre.Y - Math.Sqrt(Math.Max(
                    0, discriminant)) })
            {
                double angle = Math.Atan2(y - centre.Y, x - centre.X);
                bool inside = segment.CounterClockwise
                    ? Positive(angle - start) <= Positive(end - start) + 1e-8
                    : Positive(start - angle) <= Positive(start - end) + 1e-8;
                if (inside) Add(y);
            }
        }
        return result;
    }

    /// <summary>Effective flange width bf,eff; required for bars placed in the flange.</summary>
    public double? EffectiveFlangeWidthMm { get; init; }
    /// <summary>
    /// The aggregate size and the two spacing factors are passed to the regulation's minimum clear
    /// gap.
    /// </summary>
    public double MaximumAggregateMm { get; init; } = 20;
    public double SpacingK1 { get; init; } = 1;
    public double SpacingK2Mm { get; init; } = 5;

    /// <summary>Larger of the configured clear gap and the regulation
    /// minimum for the larger of the two diameters.</summary>
    public double RequiredClearGap(
        double firstDiameter, double secondDiameter) =>
        Math.Max(
            ClearGapMm,
            RegulationAuthority.MinimumClearMm(
                Math.Max(firstDiameter, secondDiameter),
                MaximumAggregateMm,
                SpacingK1,
                SpacingK2Mm));

    /// <summary>
    /// The effective flange width is optional. When given, it must be finite, belong to a flanged
    /// section, and lie between the web width and the full flange width.
    /// </summary>
    private void ValidateFlangeInputs()
    {
        RequiredClearGap(16, 16);
        if (EffectiveFlangeWidthMm is { } value &&
            (!double.IsFinite(value) || Section == Rectangular ||
             value < WidthMm || value > FlangeWidthMm))
        {
            throw new ArgumentException(AppText.BeamFlangeInputError);
        }
    }

    /// <summary>X limits for a longitudinal bar centre, clear of the cover and, in the web, the links.</summary>
    public (double Left, double Right) SectionBarBounds(BeamBarGroup bar)
    {
        // Web bars stay clear of the cover and the largest link on both sides. Cover 30, link 10
        // and bar 16 give an edge of 48, so the bounds are (48, 252) on a 300 web.
        if (bar.SectionRegion != FlangeRegion)
        {
            double edge = CoverMm + Zones.Max(z => z.DiameterMm) +
                bar.DiameterMm / 2;
            return (edge, WidthMm - edge);
        }
        // Flange bars need an effective flange width. Without one, or in a rectangular section,
        // this throws.
        double effective = Section != Rectangular &&
            EffectiveFlangeWidthMm is { } value
            ? value
            : throw new ArgumentException(AppText.BeamEffectiveFlangeRequired);
        // A T section centres the effective width over the web, as SectionOutline centres the
        // flange; other sections start it at x = 0. In the flange only cover and half the bar are
        // taken off, with no link allowance.
        double left = Section == TSection
            ? (WidthMm - effective) / 2
            : 0;
        double offset = CoverMm + bar.DiameterMm / 2;
        return (left + offset, left + effective - offset);
    }

    /// <summary>
    /// Checks one bar centre in the section. It must lie within the region's bounds, clear of the
    /// flange underside for flange bars, inside the outline, and at least cover plus half the bar
    /// from every outline edge.
    /// </summary>
    public void ValidateSectionBar(
        BeamBarGroup row, Point2 centre, double diameter)
    {
        var (left, right) = SectionBarBounds(row);
        if (centre.X < left - 0.00001 || centre.X > right + 0.00001)
        {
            throw new ArgumentException(
                $"{AppText.BeamBarError}: {row.Mark} " +
                $"{AppText.BeamBarOutsideRegion}{row.SectionRegion}" +
                $"{AppText.BeamBarOutsideRegionSuffix}");
        }
        if (row.SectionRegion == FlangeRegion &&
            centre.Y - diameter / 2 < HeightMm - FlangeDepthMm +
                CoverMm - 0.00001)
        {
            throw new ArgumentException(
                $"{AppText.BeamBarError}: {row.Mark} " +
                $"{AppText.BeamFlangeDepthError}");
        }
        var outline = SectionOutline();
        bool inside = false;
        double distance = double.PositiveInfinity;
        for (int v = 0; v < outline.Count; v++)
        {
            var current = outline[v];
            var next = outline[(v + 1) % outline.Count];
            double dx = next.X - current.X;
            double dy = next.Y - current.Y;
            // Edges of zero length are left out of the distance check, since their projection
            // would divide by zero.
            if (dx * dx + dy * dy >= 1e-12)
            {
                double t = Math.Clamp(
                    ((centre.X - current.X) * dx + (centre.Y - current.Y) * dy) /
                    (dx * dx + dy * dy), 0, 1);
                distance = Math.Min(distance, centre.DistanceTo(
                    new Point2(current.X + t * dx, current.Y + t * dy)));
            }
            // Ray casting: an edge counts when it crosses the horizontal through the centre to the
            // right of the centre. An odd count means the centre is inside. The division is safe
            // because a crossing edge has two different Y values.
            bool edge = current.Y > centre.Y != next.Y > centre.Y &&
                centre.X < (next.X - current.X) * (centre.Y - current.Y) /
                (next.Y - current.Y) + current.X;
            if (edge) inside = !inside;
        }
        if (!inside || distance < CoverMm + diameter / 2 - 0.00001)
        {
            throw new ArgumentException(
                $"{AppText.BeamBarError}: {row.Mark} " +
                $"{AppText.BeamSectionPointOutside}");
        }
    }

    /// <summary>
    /// Flange bars must clear every stirrup whose zone covers the station by half the sum of the
    /// two diameters. Web bars return early, since their bounds already allow for the cover and the
    /// largest link.
    /// </summary>
    public void ValidateFlangeLinkClearance(
        BeamBarGroup row, Point2 centre, double diameter, double station,
        IReadOnlyList<BeamSource> sources)
    {
        if (row.SectionRegion != FlangeRegion)
        {
            return;
        }
        foreach (var zone in Zones.Where(z =>
            z.StartMm <= station + 0.000001 &&
            z.EndMm >= station - 0.000001))
        {
            var stirrup = sources.First(
                source => source.Slot == zone.Id).Document;
            foreach (var segment in stirrup.Segments)
            {
                if (DistanceToSegment(centre, segment) <
                    (diameter + stirrup.DiameterMm) / 2 - 0.00001)
                {
                    throw new ArgumentException(
                        $"{AppText.BeamBarError}: {row.Mark} " +
                        $"{AppText.BeamStirrupClashError}{stirrup.Mark}" +
                        $"{AppText.BeamStirrupClashSuffix}");
                }
            }
        }
    }

    /// <summary>
    /// Distance from a point to a line segment or an arc. A line uses the projection clamped to [0,
    /// 1]. An arc uses the radial gap when the point's angle lies within the sweep, and otherwise
    /// the nearer endpoint.
    /// </summary>
    private static double DistanceToSegment(
        Point2 point, BarPathSegment segment)
    {
        double Positive(double value) =>
            (value % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        if (segment.Kind == BarPathSegmentKind.Line)
        {
            var start = segment.StartMm;
            var end = segment.EndMm;
            double dx = end.X - start.X, dy = end.Y - start.Y;
            double t = Math.Clamp(
                ((point.X - start.X) * dx + (point.Y - start.Y) * dy) /
                (dx * dx + dy * dy), 0, 1);
            return point.DistanceTo(
                new Point2(start.X + t * dx, start.Y + t * dy));
        }
        var centre = segment.CenterMm!.Value;
        double start2 = Math.Atan2(
            segment.StartMm.Y - centre.Y, segment.StartMm.X - centre.X);
        double end2 = Math.Atan2(
            segment.EndMm.Y - centre.Y, segment.EndMm.X - centre.X);
        double point2 = Math.Atan2(
            point.Y - centre.Y, point.X - centre.X);
        bool inside = segment.CounterClockwise
            ? Positive(point2 - start2) <= Positive(end2 - start2) + 1e-8
            : Positive(start2 - point2) <= Positive(start2 - end2) + 1e-8;
        return inside
            ? Math.Abs(point.DistanceTo(centre) -
                centre.DistanceTo(segment.StartMm))
            : Math.Min(point.DistanceTo(segment.StartMm),
                point.DistanceTo(segment.EndMm));
    }
}
