/*
 * Lays out section bar circles inside a closed rectangular stirrup and returns them in the saved
 * bar frame. Create works in the stirrup's own plan, where X runs 0 to WidthMm and Y runs 0 to
 * HeightMm. It groups bars into rows and spreads each row evenly. It then checks every circle
 * against the rectangle insets, against the stirrup outline brought back into that plan, and
 * against every other circle. Only after all checks pass are the centres rotated and shifted by
 * the placement StirrupShapeFactory reports; DistanceToSegment and Normalise serve the outline
 * check.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Deterministic upstream projection of every exact placement: plan and design-line height are distinct facts.</summary>
public static class LongitudinalSectionLayout
{
    /// <summary>Places section circles across the real closed stirrup. Each row is spread evenly between insets
    /// taken from the stirrup bar diameter and its mandrel radius, and must keep the required clear spacing.
    /// Where a height is given for a source bar, that height replaces the circle's vertical coordinate.
    /// The circles are finally transformed into the exact saved bar frame.</summary>
    public static IReadOnlyList<SectionBarCircle> Create(BarCurveDocument model, IReadOnlyDictionary<string, double>? heightBySource = null)
    {
        // Validation runs before the empty check, so an invalid model throws even when it has no
        // section bars.
        model.Validate();
        if (model.SectionBars.Count == 0) return Array.Empty<SectionBarCircle>();
        StirrupShapeParameters? shape = model.StirrupShape;
        if (shape is null || shape.Shape is not (BarShapeVocabulary.ClosedRectangular or BarShapeVocabulary.ClosedRectangularLeft))
            throw new ArgumentException("section layout requires a catalogued visible rectangular StirrupShape");

        // The placement is found from the path body returned by BarEndHookEditor.Read; its offset
        // and rotation are used at the end both inverted and as they are.
        IReadOnlyList<BarPathSegment> filament = BarEndHookEditor.Read(model).Body;
        if (!StirrupShapeFactory.TryPlacement(shape, model.DiameterMm, filament, out Point2 offset, out double rotation))
            throw new ArgumentException("stirrup placement is unavailable");
        List<SectionBarCircle> circles = new();
        // The stirrup bar diameter doubles as cover: rows sit cover + r from the rectangle edge,
        // and cover / 2 later serves as the stirrup bar's half-width in the outline check.
        double cover = model.DiameterMm;
        // The mandrel's inside radius keeps the rows clear of the stirrup corners.
        double bendInset = cover + RegulationRules.Current.MandrelDiameterMm(cover) / 2d;
        // Bars are grouped by row and by supplied height rounded to 3 decimals. Bars without a
        // height get NaN, and tuple equality uses double.Equals, which treats NaN as equal to
        // itself, so those bars share one group per row.
        foreach (IGrouping<(string Row, double HeightMm), SectionBarSource> group in model.SectionBars
            .GroupBy(s => (s.Row, heightBySource != null && heightBySource.TryGetValue(s.EntityId, out double h) ? Math.Round(h, 3) : double.NaN)))
        {
            // Ordinal ordering by mark, then by entity id, makes the sequence independent of input
            // order; each source is repeated Quantity times so every physical bar gets its own
            // slot.
            SectionBarSource[] bars = group.OrderBy(s => s.Mark, StringComparer.Ordinal).ThenBy(s => s.EntityId, StringComparer.Ordinal)
                .SelectMany(s => Enumerable.Range(0, s.Quantity).Select(_ => s)).ToArray();
            double largest = bars.Max(s => s.DiameterMm);
            // The inset is the larger of the mandrel clearance and cover plus half the largest
            // bar, which keeps the thickest bar's edge at or beyond the cover line.
            double inset = Math.Max(bendInset, cover + largest / 2d);
            double axis = group.Key.Row is RoleNames.SectionBarHorizontalBottom or RoleNames.SectionBarHorizontalTop ? shape.WidthMm : shape.HeightMm;
            double available = axis - 2d * inset;
            // Sum of the centre-to-centre spans the bars themselves take up. Example: axis 300,
            // inset 30, three 20 mm bars gives available 240, diameters 40, and gap (240 − 40) / 2
            // = 100 mm clear between neighbours.
            double diameters = Enumerable.Range(1, bars.Length - 1).Sum(i => (bars[i - 1].DiameterMm + bars[i].DiameterMm) / 2d);
            double gap = bars.Length <= 1 ? 0d : (available - diameters) / (bars.Length - 1);
            // The clear gap must reach both the model's clear gap and the largest bar diameter;
            // 1e-6 absorbs rounding.
            if (available < 0 || (bars.Length > 1 && gap + 1e-6 < Math.Max(model.SectionClearGapMm, largest)))
                throw new ArgumentException($"{group.Key} cannot hold {bars.Length} bars inside the stirrup with SN EN 1994-1-1 bond-derived clear spacing");
            // A single bar is centred on the axis. Otherwise the first centre sits at the inset,
            // and after every advance the last one lands exactly at axis − inset.
            double transverse = bars.Length == 1 ? axis / 2d : inset;
            for (int i = 0; i < bars.Length; ++i)
            {
                SectionBarSource source = bars[i];
                double r = source.DiameterMm / 2d;
                // Transverse runs along X for horizontal rows and along Y for vertical ones; any
                // row name other than the three listed is placed as the right-hand vertical row.
                Point2 centre = group.Key.Row switch
                {
                    RoleNames.SectionBarHorizontalBottom => new(transverse, cover + r),
                    RoleNames.SectionBarHorizontalTop => new(transverse, shape.HeightMm - cover - r),
                    RoleNames.SectionBarVerticalLeft => new(cover + r, transverse),
                    _ => new(shape.WidthMm - cover - r, transverse)
                };
                // Complete-model rows are placed in the stirrup plan; the exact height-bearing continuous
                // bar then carries that footprint into its own longitudinal section.
                if (heightBySource is not null && heightBySource.TryGetValue(source.EntityId, out double heightMm))
                    centre = new(centre.X, heightMm);
                circles.Add(new(centre, source.DiameterMm, source.EntityId, source.Mark, group.Key.Row));
                // The step to the next centre is this bar's radius, plus the next bar's radius,
                // plus the clear gap.
                if (i + 1 < bars.Length) transverse += r + bars[i + 1].DiameterMm / 2d + gap;
            }
        }
        double cos = Math.Cos(rotation), sin = Math.Sin(rotation);
        // local is −Rᵀ·offset, the translation of the inverse placement. Together with −rotation
        // it brings the saved segments back into the stirrup plan, where the circles still are.
        Point2 local = new(-offset.X * cos - offset.Y * sin, offset.X * sin - offset.Y * cos);
        IReadOnlyList<BarPathSegment> outline = StirrupShapeFactory.Transform(model.Segments, local, -rotation);
        foreach (SectionBarCircle bar in circles)
        {
            double r = bar.DiameterMm / 2d;
            // Each circle must stay inside the rectangle shrunk by cover and keep r + cover / 2
            // from every outline segment.
            if (bar.CenterMm.X - r < cover - 1e-6 || bar.CenterMm.X + r > shape.WidthMm - cover + 1e-6
                || bar.CenterMm.Y - r < cover - 1e-6 || bar.CenterMm.Y + r > shape.HeightMm - cover + 1e-6
                || outline.Any(segment => DistanceToSegment(bar.CenterMm, segment) < r + cover / 2d - 1e-5))
            {
                throw new ArgumentException($"section bar {bar.Mark} row {bar.Row} overlaps or protrudes from the visible rectangular stirrup");
            }
        }
        for (int i = 0; i < circles.Count; ++i)
        {
            for (int j = i + 1; j < circles.Count; ++j)
            {
                SectionBarCircle first = circles[i], second = circles[j];
                // The pairwise check spans all rows, so bars from different rows, such as two
                // meeting at a corner, are held to the same spacing as neighbours within a row.
                double minimum = (first.DiameterMm + second.DiameterMm) / 2d + Math.Max(model.SectionClearGapMm, Math.Max(first.DiameterMm, second.DiameterMm));
                if (first.CenterMm.DistanceTo(second.CenterMm) < minimum - 1e-5)
                    throw new ArgumentException($"section bars {first.Row} and {second.Row} violate the SN clear spacing");
            }
        }
        // This is the forward placement: rotate by rotation, then add offset; the with expression
        // keeps every other property of the circle.
        return circles.Select(bar =>
        {
            SectionBarCircle transformed = bar with
            {
                CenterMm = new(offset.X + bar.CenterMm.X * cos - bar.CenterMm.Y * sin,
                    offset.Y + bar.CenterMm.X * sin + bar.CenterMm.Y * cos)
            };
            return transformed;
        }).ToArray();
    }
    /// <summary>
    /// Shortest distance from a point to a straight or circular segment, used to keep section bars
    /// clear of the stirrup outline.
    /// </summary>
    private static double DistanceToSegment(Point2 point, BarPathSegment segment)
    {
        if (segment.CenterMm is Point2 center)
        {
            double start = Math.Atan2(segment.StartMm.Y - center.Y, segment.StartMm.X - center.X);
            double end = Math.Atan2(segment.EndMm.Y - center.Y, segment.EndMm.X - center.X);
            double atPoint = Math.Atan2(point.Y - center.Y, point.X - center.X);
            // Angles are swept from the start in the arc's direction and normalised to [0, 2π), so
            // an arc crossing the ±π seam of Atan2 still works. A point within the sweep is
            // measured radially; a point outside it is measured to the nearer endpoint.
            double extent = segment.CounterClockwise ? Normalise(end - start) : Normalise(start - end);
            double extentAtPoint = segment.CounterClockwise ? Normalise(atPoint - start) : Normalise(start - atPoint);
            // The arc radius is taken as the centre's distance to the start point.
            return extentAtPoint <= extent + 1e-10
                ? Math.Abs(center.DistanceTo(point) - center.DistanceTo(segment.StartMm))
                : Math.Min(point.DistanceTo(segment.StartMm), point.DistanceTo(segment.EndMm));
        }
        double dx = segment.EndMm.X - segment.StartMm.X, dy = segment.EndMm.Y - segment.StartMm.Y;
        // The projection parameter is clamped to [0, 1], so a point beyond either end measures to
        // that endpoint.
        double t = Math.Clamp(((point.X - segment.StartMm.X) * dx + (point.Y - segment.StartMm.Y) * dy) / (dx * dx + dy * dy), 0, 1);
        return point.DistanceTo(new(segment.StartMm.X + t * dx, segment.StartMm.Y + t * dy));
    }
    /// <summary>
    /// C# % keeps the dividend's sign, so 2π is added before a second modulo; for example, −π/2
    /// becomes 3π/2.
    /// </summary>
    internal static double Normalise(double angle) => (angle % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
}
