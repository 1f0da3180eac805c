/*
 * Turns one authored bar template and its station layout into planned slab members. Validate
 * checks the placement on its own, with no particular slab boundary. Preview and Plan both
 * validate first and send series mode to SlabContourSeries. Otherwise they translate the template
 * to each station through Member. Plan also checks depth, clearance and stock length, and in mesh
 * mode it requires every flattened development sample at every station to lie inside the inset
 * boundary, using InsideSegment. AxisFrame builds a rectangle around the sampled members at the
 * first and last station. Reframe passes every stored coordinate through a caller's mapping.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>The authored local member and its projection along the support axis.</summary>
public sealed record SlabBarSourcePlacement
{
    /// <summary>
    /// Holds the same value as ModeSeries, the only placement mode under which Validate accepts
    /// nonzero start and end trims.
    /// </summary>
    public const string ScalarTrim = DetailingVocabulary.ModeSeries;
    public required BarCurveDocument Template { get; init; }
    public required StirrupDistribution Layout { get; init; }
    /// <summary>
    /// Validate accepts only 1 or 2. The value picks the level and the pitch slot of the resulting
    /// layout that receives the station pitch.
    /// </summary>
    public int Direction { get; init; } = 1;
    /// <summary>
    /// The default, mesh mode, is the mode in which Plan runs the full boundary inclusion check for
    /// every station.
    /// </summary>
    public string PlacementMode { get; init; } = DetailingVocabulary.ModeMesh;
    /// <summary>
    /// Must be finite and non-negative, and zero unless the mode is series; the same rule holds for
    /// EndTrimMm.
    /// </summary>
    public double StartTrimMm
    {
        get; init;
    }
    public double EndTrimMm
    {
        get; init;
    }
    /// <summary>
    /// When set, it must be finite and lie within 0 to 1 inclusive.
    /// </summary>
    public double? RepresentativeFraction { get; init; }
    public bool VerticalBendPlane { get; init; }
    /// <summary>
    /// Validate accepts only finite values from 0 to 1000.
    /// </summary>
    public double LayerOffsetMm
    {
        get; init;
    }
    /// <summary>
    /// Null keeps the default display mode; any other value must be path, representative or both.
    /// </summary>
    public string? DisplayMode { get; init; }
    public bool? ShowSeriesLine { get; init; }
    public bool? ShowMark { get; init; }


    /// <summary>
    /// Drawing mode always hides the boundary and openings. In every other mode the defaults are
    /// kept, and each null override falls back to its default.
    /// </summary>
    public SlabRebarDisplayStyle Presentation(SlabRebarDisplayStyle defaults) => defaults with
    {
        ShowBoundary = PlacementMode != DetailingVocabulary.ModeDrawing && defaults.ShowBoundary,
        ShowOpenings = PlacementMode != DetailingVocabulary.ModeDrawing && defaults.ShowOpenings,
        Mode = DisplayMode ?? defaults.Mode,
        ShowExtent = ShowSeriesLine ?? defaults.ShowExtent,
        ShowTags = ShowMark ?? defaults.ShowTags
    };

    /// <summary>Rejects impossible placements without knowing a particular slab boundary.</summary>
    public void Validate()
    {
        if (Template is null || Layout is null)
        {
            throw new ArgumentException(DetailingVocabulary.SourcePlacementRequired);
        }

        // Trims are rejected when they are non-finite or negative, and also when they are nonzero
        // outside series mode.
        if (!double.IsFinite(StartTrimMm) || !double.IsFinite(EndTrimMm) ||
            StartTrimMm < 0 || EndTrimMm < 0 ||
            (PlacementMode != DetailingVocabulary.ModeSeries && (StartTrimMm != 0 || EndTrimMm != 0)))
        {
            throw new ArgumentException(DetailingVocabulary.SourceTrimInvalid);
        }

        Template.Validate();
        // The station list is computed and discarded, so any failure while computing it surfaces
        // here during validation.
        Layout.StationsMm();
        if (RepresentativeFraction is { } fraction && (!double.IsFinite(fraction) || fraction is < 0 or > 1))
        {
            throw new ArgumentException(DetailingVocabulary.RepresentativeFraction);
        }

        if (PlacementMode is not (DetailingVocabulary.ModeDrawing or DetailingVocabulary.ModeMesh or DetailingVocabulary.ModeSeries))
        {
            throw new ArgumentException(DetailingVocabulary.ModeInvalid);
        }

        // A source is one editable authored member and its one layout; other reinforcement
        // producers and quantity choices own their outputs separately.
        if (Template.ReinforcementRole != DetailingVocabulary.RoleBarReinforcement ||
            Template.Distribution is not null || Template.BarDistribution is not null ||
            Template.StirrupShape is not null || Template.SlabRebarAreaId is not null)
        {
            throw new ArgumentException(DetailingVocabulary.SourceTemplateShared);
        }

        // A taper on the layout is rejected along with a bad direction or layer offset.
        if (Direction is not (1 or 2) || !double.IsFinite(LayerOffsetMm) ||
            LayerOffsetMm is < 0 or > 1000 || Layout.Taper is not null)
        {
            throw new ArgumentException(DetailingVocabulary.SourceLayoutInvalid);
        }

        if (DisplayMode is not null and not (DetailingVocabulary.DisplayPath or
            DetailingVocabulary.DisplayRepresentative or DetailingVocabulary.DisplayBoth))
        {
            throw new ArgumentException(DetailingVocabulary.SourceDisplayInvalid);
        }

        // Caps the template at 128 segments, which bounds the per-station work in Member and Plan.
        if (Template.Segments.Count > 128)
        {
            throw new ArgumentException(DetailingVocabulary.SourceSegmentsLimit);
        }
    }

    /// <summary>The translated planning polyline for one station.</summary>
    public IReadOnlyList<BarPathSegment> Member(double station)
    {
        // Every point is mapped relative to the first segment's start. MemberPoint is called with
        // a zero offset, and the layout start is then added. Segment kinds and other fields carry
        // over unchanged through the with copy.
        var anchor = Template.Segments[0].StartMm;
        return Template.Segments.Select(s => s with
        {
            StartMm = Map(s.StartMm),
            EndMm = Map(s.EndMm),
            CenterMm = s.CenterMm is { } c ? Map(c) : null
        }).ToArray();

        Point2 Map(Point2 p)
        {
            var q = BarDistributionGeometry.MemberPoint(p, anchor, Layout, station, 0);
            return new Point2(q.X + Layout.StartMm.X, q.Y + Layout.StartMm.Y);
        }
    }

    /// <summary>
    /// Moves the layout ends and every segment point, arc centres included, through the same map,
    /// so Member keeps working in the new frame.
    /// </summary>
    public SlabBarSourcePlacement Reframe(Func<Point2, Point2> map) => this with
    {
        Layout = Layout with { StartMm = map(Layout.StartMm), EndMm = map(Layout.EndMm) },
        Template = Template with
        {
            Segments = Template.Segments.Select(s => s with
            {
                StartMm = map(s.StartMm),
                EndMm = map(s.EndMm),
                CenterMm = s.CenterMm is { } c ? map(c) : null
            }).ToArray()
        }
    };

    /// <summary>Builds every source station as real geometry. A preview is an estimate of that
    /// geometry (no hook bends, no arc flattening, bounded work), never a second construction.</summary>
    public static SlabRebarLayout Preview(SlabRebarDocument model)
    {
        // Callers must supply a model whose SourcePlacement is set.
        var source = model.SourcePlacement!;
        source.Validate();
        if (source.PlacementMode == DetailingVocabulary.ModeSeries)
        {
            return SlabContourSeries.Plan(model);
        }

        // The centreline length is measured once from the template and shared by every member.
        var length = BarPathMeasurements.CenterlineLengthMm(source.Template);
        var stations = source.Layout.StationsMm();
        var members = stations.Select((station, index) =>
        {
            var member = source.Member(station);
            return new SlabRebarMember(
                $"{DetailingVocabulary.MimBar}{source.Direction}{DetailingVocabulary.MimSeparator}{index}" + DetailingVocabulary.MimSourcePlacement,
                source.Direction, index, member[0].StartMm, member[^1].EndMm,
                source.Template.DiameterMm, model.LevelMm(source.Direction))
            {
                SourceSegments = member,
                SourceLengthMm = length,
                SourceMark = source.Template.Mark
            };
        }).ToArray();
        // Pitch is the largest gap between consecutive stations. For stations 0, 150 and 320 the
        // gaps are 150 and 170, so the pitch is 170. With one station there are no gaps and
        // DefaultIfEmpty yields 0.
        var pitch = stations.Zip(stations.Skip(1), (a, b) => b - a).DefaultIfEmpty(0).Max();
        // Only the pitch slot matching the direction is filled; the other is zero.
        return new(members, source.Direction == 1 ? pitch : 0, source.Direction == 2 ? pitch : 0);
    }

    public static SlabRebarLayout Plan(SlabRebarDocument model)
    {
        var source = model.SourcePlacement!;
        source.Validate();
        SlabBarPlanProjection.ValidateDepth(model);
        SlabBarClearance.ValidateSource(model);
        if (source.PlacementMode == DetailingVocabulary.ModeSeries)
        {
            return SlabContourSeries.Plan(model);
        }

        var length = BarPathMeasurements.CenterlineLengthMm(source.Template);
        // The bar may not exceed the smaller of the model's stock limit and the regulation stock
        // length for its grade and diameter, with a 0.01 mm tolerance.
        if (length > Math.Min(model.MaximumStockLengthMm, RegulationRules.Current.StockLengthMm(source.Template.SteelGrade, source.Template.DiameterMm)) + 0.01)
        {
            throw new ArgumentException(DetailingVocabulary.SourceLengthLimit);
        }
        // Drawing mode still gets the stock-length check above but skips the boundary inclusion
        // test below.
        if (source.PlacementMode == DetailingVocabulary.ModeDrawing)
        {
            return Preview(model);
        }

        // Inset is cover plus half the diameter plus the contour tolerance, plus 0.05 when any
        // hook exists. With cover 30, diameter 12, zero tolerance and a hook, that gives 36.05.
        var rings = MeshAreaPlanner.InsetRegion(model.Boundary,
            model.CoverMm + source.Template.DiameterMm / 2 + model.ContourToleranceMm +
            (source.Template.Segments.Any(s => s.Kind == BarSegmentKind.Hook) ? 0.05 : 0));
        // Billed surface developments are part of the saved member, so every one must be
        // physically inside the slab rather than approximated by its local chord.
        var surface = SlabBarPlanProjection.Points(source, source.Template.Segments);
        // Surface samples are in the template frame, so they are shifted by each member's start
        // minus this origin.
        var origin = source.Template.Segments[0].StartMm;
        var stations = source.Layout.StationsMm();
        // Work product: every station runs the full planar development again (its hooks and
        // staircase turning points included), clipped independently. A placement whose product
        // exceeds the limit fails with a plan error rather than pinning the host.
        if ((long)(surface.Count - 1) * stations.Count * rings.Sum(r => r.Length) > 20_000_000L)
        {
            throw new ArgumentException(DetailingVocabulary.SourceCostLimit);
        }

        var members = new List<SlabRebarMember>();
        foreach (var station in stations)
        {
            var source2 = source.Member(station);
            // Every billed surface-development sample of the desired placement must be
            // physically inside; the placement is never trimmed into a shorter re-anchored bar.
            var shift = source2[0].StartMm;
            // A pure translation that carries template-frame samples to this station.
            Point2 P(Point2 t) =>
                new(t.X - origin.X + shift.X, t.Y - origin.Y + shift.Y);
            for (var i = 1; i < surface.Count; i++)
            {
                if (!InsideSegment(P(surface[i - 1]), P(surface[i]), rings))
                {
                    throw new ArgumentException(
                        $"Slab bar placement at {station / model.DrawingUnitMm} mm must stay inside the slab boundary after its required hook and cover offsets.");
                }
            }
            // members.Count equals the station index here, because each station adds exactly one
            // member or throws.
            members.Add(new(
                $"{DetailingVocabulary.MimBar}{source.Direction}{DetailingVocabulary.MimSeparator}{members.Count}{DetailingVocabulary.MimSourcePlacement}",
                source.Direction, members.Count, source2[0].StartMm, source2[^1].EndMm,
                source.Template.DiameterMm, model.LevelMm(source.Direction))
            { SourceSegments = source2, SourceLengthMm = length, SourceMark = source.Template.Mark });
        }
        var pitch = stations.Zip(stations.Skip(1), (a, b) => b - a).DefaultIfEmpty(0).Max();
        return new(members, source.Direction == 1 ? pitch : 0, source.Direction == 2 ? pitch : 0);
    }

    /// <summary>The planning boundary constructed from the local bar sampled at the first
    /// and last station, grown by half the bar diameter.</summary>
    public static MeshBoundary AxisFrame(SlabBarSourcePlacement source)
    {
        source.Validate();
        // Only the two layout ends are sampled, at 0 and at the layout length.
        var station = new[] { 0, source.Layout.LengthMm };
        var points = station.SelectMany(s => Sample(source.Template with
        { Segments = source.Member(s) }, 0.05)).ToArray();
        // The margin is half the diameter plus 0.05, never below 1 mm. A 10 mm bar gives 5.05, and
        // a 1 mm bar gives 1.
        var clearance = Math.Max(1, source.Template.DiameterMm / 2 + 0.05);
        var minX = points.Min(p => p.X) - clearance;
        var minY = points.Min(p => p.Y) - clearance;
        var maxX = points.Max(p => p.X) + clearance;
        var maxY = points.Max(p => p.Y) + clearance;
        // Corners run counterclockwise in a y-up frame.
        return new() { Outer = [new(minX, minY), new(maxX, minY), new(maxX, maxY), new(minX, maxY)] };
    }

    /// <summary>Arcs are planning samples, never saved intent.</summary>
    internal static IReadOnlyList<Point2> Sample(BarCurveDocument bar, double sagitta)
    {
        // Each line segment contributes its end point. Every other segment is flattened as an arc
        // and needs CenterMm.
        var result = new List<Point2> { bar.Segments[0].StartMm };
        foreach (var s in bar.Segments)
        {
            if (s.Kind == BarSegmentKind.Line)
            {
                result.Add(s.EndMm);
                continue;
            }

            var c = s.CenterMm!.Value;
            var r = c.DistanceTo(s.StartMm);
            var start = Math.Atan2(s.StartMm.Y - c.Y, s.StartMm.X - c.X);
            // The sweep is normalised to (0, 2π] counterclockwise or [-2π, 0) clockwise, so an arc
            // whose start and end coincide becomes a full circle.
            var sweep = Math.Atan2(s.EndMm.Y - c.Y, s.EndMm.X - c.X) - start;
            if (s.CounterClockwise)
            {
                while (sweep <= 0) { sweep += 2 * Math.PI; }
            }
            else
            {
                while (sweep >= 0) { sweep -= 2 * Math.PI; }
            }

            // One chord with sagitta s on radius r spans 2·acos(1 − s/r). For r = 100 and s = 0.05
            // that is about 0.0633 rad, so a quarter arc needs ceil(1.5708 / 0.0633) = 25 chords.
            // The clamp keeps acos defined when s exceeds 2r, and at least 2 chords are always
            // produced.
            var count = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / Math.Max(1e-6, 2 * Math.Acos(Math.Clamp(1 - sagitta / r, -1, 1)))));
            if (count > 10_000 || result.Count + count > 20_000)
            {
                throw new ArgumentException(DetailingVocabulary.SourceArcCostLimit);
            }
            for (var i = 1; i <= count; i++)
            {
                var a = start + sweep * i / count;
                // The last sample reuses the exact segment end, so the next segment starts without
                // rounding drift.
                result.Add(i == count ? s.EndMm : new(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
        }
        return result;
    }

    /// <summary>Clips a straight segment by exact boundary parameters, including
    /// holes and concave re-entries that a midpoint test misses.</summary>
    internal static bool InsideSegment(Point2 a, Point2 b, Point2[][] rings)
    {
        // Holds 0 and 1 plus every parameter where the segment crosses a ring edge. Each resulting
        // sub-interval then lies wholly inside or wholly outside, so its midpoint decides it.
        List<double> parameters = [0, 1];
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        foreach (var ring in rings)
        {
            for (var i = 0; i < ring.Length; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Length];
                var ex = q.X - p.X;
                var ey = q.Y - p.Y;
                // Parallel edges give a zero determinant and add no split point. The midpoint
                // tests still cover such cases.
                var denom = dx * ey - dy * ex;
                if (Math.Abs(denom) < 1e-12)
                {
                    continue;
                }

                // t measures along the segment and u along the ring edge. Only crossings strictly
                // inside the segment become split points.
                var t = ((p.X - a.X) * ey - (p.Y - a.Y) * ex) / denom;
                var u = ((p.X - a.X) * dy - (p.Y - a.Y) * dx) / denom;
                if (t is > 0 and < 1 && u is >= 0 and <= 1)
                {
                    parameters.Add(t);
                }
            }
        }

        // Both endpoints must pass on their own, because the midpoint tests never sample them.
        if (!Inside(a) || !Inside(b))
        {
            return false;
        }

        var sorted = parameters.Order().ToArray();
        return Enumerable.Range(1, sorted.Length - 1).All(i => Inside(
            new(a.X + dx * (sorted[i - 1] + sorted[i]) / 2, a.Y + dy * (sorted[i - 1] + sorted[i]) / 2)));

        // Points lying on any ring edge count as inside. Otherwise an even-odd ray cast runs over
        // all rings together, so a point inside a hole toggles back to outside.
        bool Inside(Point2 p)
        {
            var inside = false;
            foreach (var ring in rings)
            {
                for (var i = 0; i < ring.Length; i++)
                {
                    var p1 = ring[i];
                    var p2 = ring[(i + 1) % ring.Length];
                    var edge = p2.DistanceTo(p1);
                    // The cross product grows with edge length, so scaling the tolerance by edge
                    // length turns it into a distance of about 1e-7 from the edge line, and the
                    // bounding-box test keeps it to the edge itself.
                    if (Math.Abs((p2.X - p1.X) * (p.Y - p1.Y) - (p2.Y - p1.Y) * (p.X - p1.X)) <= 1e-7 * Math.Max(1, edge) &&
                        p.X >= Math.Min(p1.X, p2.X) - 1e-7 && p.X <= Math.Max(p1.X, p2.X) + 1e-7 &&
                        p.Y >= Math.Min(p1.Y, p2.Y) - 1e-7 && p.Y <= Math.Max(p1.Y, p2.Y) + 1e-7)
                    {
                        return true;
                    }
                    // The half-open comparison counts a vertex on the ray once. It also ensures
                    // p1.Y and p2.Y differ, so the division is defined.
                    if (p1.Y > p.Y != p2.Y > p.Y &&
                        p.X < (p2.X - p1.X) * (p.Y - p1.Y) / (p2.Y - p1.Y) + p1.X)
                    {
                        inside = !inside;
                    }
                }
            }
            return inside;
        }
    }
}
