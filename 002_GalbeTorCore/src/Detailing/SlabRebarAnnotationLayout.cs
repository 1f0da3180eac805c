/*
 * Builds the drawing annotations for a slab rebar layout in mesh millimetres: dashed extent lines
 * with end ticks, direction arrow heads, and area tags that carry a mark line and a
 * quantity/diameter/spacing line. Create first resolves and validates the style and text height.
 * If the document has a source placement, it hands off to SourceSeries, which annotates one
 * distributed series zone by zone. Otherwise it groups the members by direction and annotates each
 * group around the longest bar at its middle station. Both paths use Clip to cut extent lines
 * against the boundary's outer ring and holes.
 */
using System.Globalization;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Annotation layout in mesh coordinates (mm).</summary>
public sealed record SlabRebarAnnotationLayout(
    IReadOnlyList<(Point2 A, Point2 B)> Extents,
    IReadOnlyList<(Point2 A, Point2 B)> Arrows,
    IReadOnlyList<SlabRebarAreaTag> Tags)
{
    /// <summary>
    /// marks maps shape keys to position marks, and positions maps a direction key to a stored tag
    /// position. A missing entry in either falls back to text or a position computed from the
    /// boundary.
    /// </summary>
    public static SlabRebarAnnotationLayout Create(
        SlabRebarDocument model,
        SlabRebarLayout layout,
        SlabRebarDisplayStyle style,
        double textHeightMm,
        IReadOnlyDictionary<string, string>? marks = null,
        IReadOnlyDictionary<int, Point2>? positions = null)
    {
        string N(double x) => x.ToString(Formats.Dimension, CultureInfo.InvariantCulture);
        // The placement's presentation replaces the style before Validate runs, so the style that
        // is checked is the one actually used.
        style = model.SourcePlacement?.Presentation(style) ?? style;
        style.Validate();
        if (!double.IsFinite(textHeightMm) || textHeightMm <= 0d) throw new ArgumentException(Text.PositiveAnnotationText);
        if (model.SourcePlacement is not null) return SourceSeries(model, layout, style, textHeightMm, marks, positions);
        var extents = new List<(Point2, Point2)>();
        var arrows = new List<(Point2, Point2)>();
        var tags = new List<SlabRebarAreaTag>();
        var h = textHeightMm;
        foreach (var group in layout.Members.GroupBy(m => m.Direction).OrderBy(g => g.Key))
        {
            var bars = group.ToArray();
            // Key 1 takes Direction1; every other key takes Direction2.
            var direction = group.Key == 1 ? model.Direction1 : model.Direction2;
            var stations = bars.GroupBy(b => b.Station).OrderBy(g => g.Key).ToArray();
            // Index (n-1)/2 picks the middle station, for example index 1 of 4 stations or index 2
            // of 5. Within that station the longest bar anchors the arrows and the tag.
            var center = stations[(stations.Length - 1) / 2].OrderByDescending(b => b.LengthMm).First();
            var center2 = Center(center);
            var angle = direction.AngleDegrees * Math.PI / 180d;
            // u is the unit vector along the bar angle, and v is u rotated 90° counterclockwise,
            // so the two form a local along/across frame.
            var u = new Point2(Math.Cos(angle), Math.Sin(angle));
            var v = new Point2(-u.Y, u.X);
            // The extent line is drawn at this along-coordinate, so it crosses the bars through
            // the anchor bar's centre.
            var projection = center2.X * u.X + center2.Y * u.Y;
            Point2 Local(Point2 p, double along, double across) => new(p.X + along * u.X + across * v.X, p.Y + along * u.Y + across * v.Y);
            // Projects each bar start onto v, so min and max give the spread of the group
            // perpendicular to the bars.
            double Across(SlabRebarMember b) => b.StartMm.X * v.X + b.StartMm.Y * v.Y;
            var min = bars.Min(Across);
            var max = bars.Max(Across);
            if (style.ShowExtent)
            {
                Point2 Edge(double y) => new(projection * u.X + y * v.X, projection * u.Y + y * v.Y);
                foreach (var segment in Clip(model.Boundary, Edge(min), Edge(max)))
                {
                    var length = segment.A.DistanceTo(segment.B);
                    // Along divides by length, but it is only called after the check below skips
                    // near-zero segments.
                    Point2 Along(double o) => new(segment.A.X + (segment.B.X - segment.A.X) * o / length, segment.A.Y + (segment.B.Y - segment.A.Y) * o / length);
                    if (length < 1e-6) continue;
                    // Dashes are at least 1.5 text heights long, and the step is 1.6 dashes, which
                    // leaves a 0.6-dash gap. With h=100 on a 3000 mm segment, dash=150 and
                    // step=240, giving 13 dashes; the last one is clipped at 3000.
                    var dash = Math.Max(h * 1.5, length / 150d);
                    for (double offset = 0; offset < length; offset += dash * 1.6)
                        extents.Add((Along(offset), Along(Math.Min(length, offset + dash))));
                }
                // End ticks run 0.35h each way along u, at both edges of the across spread.
                foreach (var across in new[] { min, max })
                    extents.Add((Local(Edge(across), -0.35 * h, 0d), Local(Edge(across), 0.35 * h, 0d)));
            }
            if (style.ShowDirectionArrows)
            {
                // With h=100 and a 6000 mm bar, length=min(1800,140)=140 and barb=min(56,35)=35.
                // The tips sit 140 mm either side of the centre, and the barbs point back toward
                // it.
                var length = Math.Min(center.LengthMm * 0.3, h * 1.4);
                var barb = Math.Min(length * 0.4, h * 0.35);
                foreach (var side in new[] { -1, 1 })
                {
                    var tip = Local(center2, side * length, 0d);
                    arrows.Add((tip, Local(tip, -side * barb, barb * 0.6)));
                    arrows.Add((tip, Local(tip, -side * barb, -barb * 0.6)));
                }
            }
            if (style.ShowTags)
            {
                var keys = bars.Select(b => b.ShapeKey).Distinct().ToArray();
                // Shape keys without an entry in marks are dropped, so shared holds only the
                // distinct known marks.
                var shared = keys.Select(k => marks is not null && marks.TryGetValue(k, out var m) ? m : null).Where(m => m is not null).Distinct().ToArray();
                // More bars than stations means at least one station holds several bars.
                var alternate = stations.Length != bars.Length;
                var mark = (style.ShowLayer ? model.Location : "")
                    + (style.ShowPositions ? (shared.Length == 1 ? Text.Positions + shared[0] : Text.Alternate + (shared.Length != 0 ? shared.Length : keys.Length) + Text.PositionCount) : "")
                    + (alternate ? Text.Alternate + stations.Length + Text.Stations : "");
                var number = !style.ShowQuantity ? "" : !alternate ? bars.Length.ToString(CultureInfo.InvariantCulture) : Text.AlternateQuantity + bars.Length + Text.Alternate;
                // The diameter stays in mm, while the spacing is divided by DrawingUnitMm to show
                // it in drawing units.
                var data = number + Text.QuantitySeparator + N(direction.DiameterMm) + Text.Diameter + N((group.Key == 1 ? layout.Spacing1Mm : layout.Spacing2Mm) / model.DrawingUnitMm);
                // The default position is 2h right of the outer ring. Direction 1 sits at its top;
                // other directions sit 2.8h below its bottom.
                var position = positions is not null && positions.TryGetValue(group.Key, out var stored) ? stored : new Point2(model.Boundary.Outer.Max(p => p.X) + 2 * h, group.Key == 1 ? model.Boundary.Outer.Max(p => p.Y) : model.Boundary.Outer.Min(p => p.Y) - 2.8 * h);
                // Trimming removes the leading spaces and middle dots left over when the earlier
                // mark parts are empty.
                tags.Add(new(group.Key, center2, position, mark.TrimStart(' ', '·'), data));
            }
        }
        return new SlabRebarAnnotationLayout(extents, arrows, tags);
    }

    /// <summary>
    /// The local Center defined inside this method hides the static Center(SlabRebarMember) within
    /// its body.
    /// </summary>
    private static SlabRebarAnnotationLayout SourceSeries(SlabRebarDocument model, SlabRebarLayout layout, SlabRebarDisplayStyle style, double h, IReadOnlyDictionary<string, string>? marks, IReadOnlyDictionary<int, Point2>? positions)
    {
        string N(double x) => x.ToString(Formats.Dimension, CultureInfo.InvariantCulture);
        var placement = model.SourcePlacement!; var dist = placement.Layout; var zones = SlabBarSeries.Zones(dist); var stations = dist.StationsMm();
        var extents = new List<(Point2, Point2)>(); var arrows = new List<(Point2, Point2)>(); var tags = new List<SlabRebarAreaTag>();
        var template = placement.Template.Segments.Where(s => s.Kind == Text.Straight).OrderByDescending(s => s.StartMm.DistanceTo(s.EndMm)).FirstOrDefault() ?? placement.Template.Segments[0];
        var template0 = placement.Template.Segments[0].StartMm;
        var u = new Point2((dist.EndMm.X - dist.StartMm.X) / dist.LengthMm, (dist.EndMm.Y - dist.StartMm.Y) / dist.LengthMm);
        var v = new Point2(-u.Y, u.X);
        // Non-legacy placements shift the base from the distribution start by the midpoint of the
        // template's longest straight segment, measured from the template's first point.
        var basePoint = placement.PlacementMode == Text.Legacy ? dist.StartMm : new(dist.StartMm.X + (template.StartMm.X + template.EndMm.X) / 2d - template0.X, dist.StartMm.Y + (template.StartMm.Y + template.EndMm.Y) / 2d - template0.Y);
        Point2 Center(double station, double across = 0d) => new(basePoint.X + u.X * station + v.X * across, basePoint.Y + u.Y * station + v.Y * across);
        if (style.ShowExtent)
        {
            // Legacy extents are drawn unclipped; other placement modes are cut to the boundary.
            if (placement.PlacementMode == Text.Legacy) extents.Add((Center(dist.StartOffsetMm), Center(dist.LengthMm - dist.EndOffsetMm)));
            else foreach (var c in Clip(model.Boundary, Center(dist.StartOffsetMm), Center(dist.LengthMm - dist.EndOffsetMm))) extents.Add(c);
            // Ticks mark each zone start plus the last zone end, with duplicate stations removed.
            foreach (var station in zones.Select(z => z.StartMm).Append(zones[^1].EndMm).Distinct()) extents.Add((Center(station, -0.35 * h), Center(station, 0.35 * h)));
            // Arrows are nested inside the extent block, so they appear only when the extent is
            // shown too. Each arrow sits at a usable end, and its barbs reach inward by a length
            // of min(0.65h, 12% of the usable length).
            if (style.ShowDirectionArrows) foreach (var (station, direction) in new[] { (dist.StartOffsetMm, 1), (dist.LengthMm - dist.EndOffsetMm, -1) })
            {
                var length = Math.Min(h * 0.65, dist.UsableLengthMm * 0.12);
                arrows.Add((Center(station), Center(station + direction * length, length * 0.45)));
                arrows.Add((Center(station), Center(station + direction * length, -length * 0.45)));
            }
        }
        if (style.ShowTags)
        {
            var bounds = new Point2(model.Boundary.Outer.Max(p => p.X) + 2 * h, placement.Direction == 1 ? model.Boundary.Outer.Max(p => p.Y) : model.Boundary.Outer.Min(p => p.Y) - 2.8 * h);
            Point2 position = positions is not null && positions.TryGetValue(placement.Direction, out var stored) ? stored : bounds;
            // The fallback mark comes from the first member's shape key when marks has it,
            // otherwise from the template's own mark.
            var fallback = marks is not null && marks.TryGetValue(layout.Members[0].ShapeKey, out var shapeMark) ? shapeMark : placement.Template.Mark;
            foreach (var zone in zones)
            {
                // Station positions are matched to zones with a 1e-5 tolerance. Only zone 0
                // includes its start, so a bar on a shared zone boundary is counted once, in the
                // earlier zone.
                var bars = layout.Members.Where(m => stations[m.Station] <= zone.EndMm + 1e-5 && (zone.Index == 0 ? stations[m.Station] >= zone.StartMm - 1e-5 : stations[m.Station] > zone.StartMm + 1e-5)).ToArray();
                var shared = bars.Select(m => marks is not null && marks.TryGetValue(m.ShapeKey, out var markValue) ? markValue : null).Where(m => m is not null).Distinct().ToArray();
                var keys = bars.Select(m => m.ShapeKey).Distinct().Count();
                // One shared mark wins; otherwise several shape keys give an alternate count, and
                // a single unmapped key uses the fallback.
                var label = shared.Length == 1 ? $"{Text.Positions}{shared[0]}" : keys > 1 ? $"{Text.Alternate}{keys}{Text.PositionSuffix}" : $"{Text.Positions}{fallback}";
                var mark = (style.ShowLayer ? model.Location : "") + (style.ShowPositions ? label : "") + (zones.Count > 1 ? $"{Text.Zone}{zone.Index + 1}" : "");
                // Legacy counts the bars matched above; other modes use the zone's own count.
                var number = style.ShowQuantity ? (placement.PlacementMode == Text.Legacy ? bars.Length : zone.Count).ToString(CultureInfo.InvariantCulture) : "";
                var data = number + Text.QuantitySeparator + N(placement.Template.DiameterMm) + Text.Diameter + N(zone.ActualSpacingMm / model.DrawingUnitMm);
                // Tags are anchored at the zone midpoint and stacked 3.2h lower for each later
                // zone below the common position.
                tags.Add(new(placement.Direction, Center((zone.StartMm + zone.EndMm) / 2d), new(position.X, position.Y - zone.Index * 3.2 * h), mark.TrimStart(' ', '·'), data));
            }
        }
        return new SlabRebarAnnotationLayout(extents, arrows, tags);
    }

    /// <summary>
    /// Collects parameters t in [0,1] where a→b crosses any edge of any ring. It tests the midpoint
    /// of each piece between them with an even-odd ray cast over all rings, so holes toggle back to
    /// outside, and keeps the pieces whose midpoint is inside.
    /// </summary>
    private static IReadOnlyList<(Point2 A, Point2 B)> Clip(MeshBoundary boundary, Point2 a, Point2 b)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y; var parameters = new List<double> { 0, 1 };
        Point2 At(double t) => new(a.X + t * dx, a.Y + t * dy);
        foreach (var ring in new[] { boundary.Outer }.Concat(boundary.Holes))
            for (int i = 0; i < ring.Length; i++)
            {
                var p = ring[i]; var q = ring[(i + 1) % ring.Length];
                var dxq = q.X - p.X; var dyq = q.Y - p.Y;
                var denominator = dx * dyq - dy * dxq;
                // A near-zero denominator means the edge is parallel to the segment, and it is
                // skipped.
                if (Math.Abs(denominator) < 1e-10) continue;
                var t = ((p.X - a.X) * dyq - (p.Y - a.Y) * dxq) / denominator;
                var u = ((p.X - a.X) * dy - (p.Y - a.Y) * dx) / denominator;
                // Only interior t is added, because 0 and 1 are already in the list; u limits the
                // hit to the edge itself.
                if (t > 0 && t < 1 && u >= 0 && u <= 1) parameters.Add(t);
            }
        parameters = parameters.Distinct().Order().ToList();
        var output = new List<(Point2, Point2)>();
        for (int i = 1; i < parameters.Count; i++)
        {
            var middle = At((parameters[i - 1] + parameters[i]) / 2d);
            bool inside = false;
            foreach (var ring in new[] { boundary.Outer }.Concat(boundary.Holes))
                for (int j = 0; j < ring.Length; j++)
                {
                    var p = ring[j]; var q = ring[(j + 1) % ring.Length];
                    // A ray is cast toward +x. The Y-straddle test runs first, so q.Y-p.Y is never
                    // zero when the division happens.
                    if ((p.Y > middle.Y) != (q.Y > middle.Y) && middle.X < (q.X - p.X) * (middle.Y - p.Y) / (q.Y - p.Y) + p.X) inside = !inside;
                }
            if (inside) output.Add((At(parameters[i - 1]), At(parameters[i])));
        }
        return output;
    }

    /// <summary>
    /// Uses the midpoint of the member's longest straight source segment. It falls back to the
    /// member's own start and end when there are no source segments or none of them is straight.
    /// </summary>
    internal static Point2 Center(SlabRebarMember member)
    {
        var segment = member.SourceSegments?.Where(s => s.Kind == Text.Straight).OrderByDescending(s => s.StartMm.DistanceTo(s.EndMm)).FirstOrDefault();
        var start = segment?.StartMm ?? member.StartMm;
        var end = segment is null ? member.EndMm : segment.EndMm;
        return new Point2((start.X + end.X) / 2d, (start.Y + end.Y) / 2d);
    }

    /// <summary>
    /// Uses the same invariant dimension format as the local N helpers.
    /// </summary>
    internal static string FormatDimension(double x) => x.ToString(Formats.Dimension, CultureInfo.InvariantCulture);
}
