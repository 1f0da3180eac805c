/*
 * Turns bar curve documents into bar bending schedule rows. Build validates each document, expands
 * tapered distributions into per-variant documents, and has AppendNormalRows measure the length,
 * count and mass of each one. It then rejects tapered marks that appear on more than one row and
 * merges rows that share a slab area and mark. ShapeCode, AnalyticalShapeKey, Sketch and Number
 * describe each row's path. The resulting list goes through
 * ReinforcementDetailing.ValidatePositions and is returned sorted by mark, ignoring case.
 */
using System.Globalization;
using GalbeTor.Geometry;
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// SketchMm, Dimensions and CuttingStatus can be set after construction; they default to empty
/// lists and "OK".
/// </summary>
public sealed record BarBendingScheduleRow(
    string Mark, string Role, string SteelGrade, double DiameterMm, int Quantity,
    double CenterlineLengthMm, double TotalLengthMm, double EstimatedMassKg, string ElementGroup,
    string Shape)
{
    public string? ElementId { get; init; }
    public string? AnalyticalShapeKey { get; init; }
    public string? SlabRebarAreaId { get; init; }
    public IReadOnlyList<Point2> SketchMm { get; set; } = Array.Empty<Point2>();
    public IReadOnlyList<BarBendingDimension> Dimensions { get; set; } = Array.Empty<BarBendingDimension>();
    public string CuttingStatus { get; set; } = "OK";
    public double? VerifiedCutLengthMm { get; init; }
}

public static class BarBendingSchedule
{
    // Rows of a generated slab-reinforcement area that share the area and the mark are
    // aggregated below; their quantities, total lengths and masses are summed.
    public static IReadOnlyList<BarBendingScheduleRow> Build(IEnumerable<BarCurveDocument> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        List<BarBendingScheduleRow> rows = [];
        // Marks produced by tapered expansion, checked after all documents are read.
        HashSet<string> taperedMarks = new(StringComparer.OrdinalIgnoreCase);
        // Entity ids compare case-insensitively, so ids differing only in case count as the same
        // entity.
        Dictionary<string, BarCurveDocument> byEntity = new(StringComparer.OrdinalIgnoreCase);
        foreach (BarCurveDocument document in documents)
        {
            document.Validate();
            // The same document may be passed more than once; each entity is emitted only once,
            // and two different documents sharing an EntityId are rejected.
            if (byEntity.TryGetValue(document.EntityId, out BarCurveDocument? existing))
            {
                if (!ReferenceEquals(existing, document))
                    throw new InvalidOperationException($"البند {document.EntityId} يظهر في سياقين مختلفين ({existing.Mark} و {document.Mark}).");
                continue;
            }
            byEntity.Add(document.EntityId, document);
            // A tapered distribution yields one document per variant from
            // TrapezoidalDistributionGeometry.Variants; any other document is exported as it is.
            IReadOnlyList<BarCurveDocument> expanded = document.BarDistribution?.Taper is not null
                ? TrapezoidalDistributionGeometry.Variants(document) : new[] { document };
            foreach (BarCurveDocument exported in expanded)
            {
                if (document.BarDistribution?.Taper is not null) taperedMarks.Add(exported.Mark);
                AppendNormalRows(exported, rows);
            }
        }

        // A mark from a tapered expansion that appears on more than one row throws, so each
        // variant must end up with its own mark.
        foreach (IGrouping<string, BarBendingScheduleRow> taperedGroup in rows
                     .GroupBy(r => r.Mark, StringComparer.OrdinalIgnoreCase)
                     .Where(g => taperedMarks.Contains(g.Key) && g.Count() > 1))
            throw new InvalidOperationException($"التوزيع المنحدر \"{taperedGroup.Key}\" يتطلب العلامة المعتمدة ذاتها لجميع نقاطه المتغيرة.");

        // Rows without a slab area pass through unmerged.
        List<BarBendingScheduleRow> normalized = rows.Where(r => r.SlabRebarAreaId is null).ToList();
        foreach (IGrouping<(string AreaId, string Mark), BarBendingScheduleRow> slabGroup in rows
                .Where(r => r.SlabRebarAreaId is not null)
                .GroupBy(r => (r.SlabRebarAreaId!, r.Mark)))
        {
            BarBendingScheduleRow first = slabGroup.First();
            // A group of one row is accepted as it is. A larger group throws unless every row has
            // exactly one Line dimension and the same diameter, grade, role, element, group, shape
            // and dimension kinds, with centerline lengths within 0.001 mm of each other.
            if (slabGroup.Count() > 1 && (slabGroup.Any(r => r.Dimensions.Count != 1 || r.Dimensions[0].Kind != BarPathSegmentKinds.Line)
                || slabGroup.Any(r => r.DiameterMm != first.DiameterMm || r.SteelGrade != first.SteelGrade || r.Role != first.Role || r.ElementId != first.ElementId || r.ElementGroup != first.ElementGroup || r.Shape != first.Shape || Math.Abs(r.CenterlineLengthMm - first.CenterlineLengthMm) > 1e-3 || r.Dimensions.Count != first.Dimensions.Count
                    || !r.Dimensions.Select(d => d.Kind).SequenceEqual(first.Dimensions.Select(d => d.Kind)))))
                throw new InvalidOperationException($"أجزاء تسليح السقف المتقاطعة \"{first.Mark}\" يجب أن تشترك في القطر والفولاذ والعلامة ونوع العنصر والشكل والطول ووصفة القياسات نفسها.");
            // The first row serves as the template. For example, two pieces of 12 bars at 3000 mm
            // each give Quantity 24 and TotalLengthMm 72000.
            normalized.Add(first with
            {
                Quantity = slabGroup.Sum(r => r.Quantity),
                TotalLengthMm = slabGroup.Sum(r => r.TotalLengthMm),
                EstimatedMassKg = slabGroup.Sum(r => r.EstimatedMassKg)
            });
        }
	        // Validation runs after merging, so it sees one row per slab area and mark.
	        ReinforcementDetailing.ValidatePositions(normalized);
	        return normalized.OrderBy(r => r.Mark, StringComparer.OrdinalIgnoreCase).ToArray();
	    }

    private static void AppendNormalRows(BarCurveDocument baseline, List<BarBendingScheduleRow> rows)
    {
        double length = BarPathMeasurements.CenterlineLengthMm(baseline);
        // Distribution stations take precedence, then BarDistribution stations, then the stored
        // Quantity. A count of zero or less throws.
        int count = baseline.Distribution?.StationsMm().Count ?? baseline.BarDistribution?.StationsMm().Count ?? baseline.Quantity;
        if (count <= 0) throw new ArgumentException("العدد يجب أن يكون موجباً.");
        double total = length * count;
        // Millimetres are converted to metres before applying the mass per metre. For example, 10
        // bars of 2500 mm give 25 m, so a rate of 0.888 kg/m yields 22.2 kg.
        double mass = total / 1000.0 * RegulationRules.Current.MassKgPerM(baseline.DiameterMm);
        rows.Add(new(baseline.Mark, baseline.ReinforcementRole, baseline.SteelGrade, baseline.DiameterMm,
            count, length, total, mass, baseline.ElementGroup,
            ShapeCode(baseline))
        {
            ElementId = baseline.ElementId,
            AnalyticalShapeKey = AnalyticalShapeKey(baseline),
            SlabRebarAreaId = baseline.SlabRebarAreaId,
            SketchMm = Sketch(baseline),
            Dimensions = BarBendingDimensions.Extract(baseline),
            CuttingStatus = RegulationRules.ReviewStatus(baseline, length)
        });
    }

    public static string ShapeCode(BarCurveDocument baseline) =>
            // Without a shape recipe, stirrups are open links, a single line segment is straight
            // and any other path is a custom path.
            baseline.ShapeRecipeId ?? (baseline.ReinforcementRole == BarCurveDocument.TransverseRole
                ? "OpenStirrup"
                : baseline.Segments.Count == 1 && baseline.Segments[0].Kind == BarPathSegmentKinds.Line ? "Straight" : "CustomPath");

    // Describes the path in the local frame of its first segment, so the key does not
    // depend on the bar's position or rotation in the model.
    internal static string AnalyticalShapeKey(BarCurveDocument bar)
    {
        // The first segment defines the frame: its start is the origin and its end lies on the +X
        // axis. For example, a segment from (100,100) to (100,200) has angle 90°, and (100,200)
        // maps to local (100,0).
        Point2 origin = bar.Segments[0].StartMm;
        Point2 xAxis = bar.Segments[0].EndMm;
        double angle = Math.Atan2(xAxis.Y - origin.Y, xAxis.X - origin.X);
        double cosine = Math.Cos(angle), sine = Math.Sin(angle);
        string Local(Point2 p) => Number(((p.X - origin.X) * cosine + (p.Y - origin.Y) * sine))
            + "," + Number(-(p.X - origin.X) * sine + (p.Y - origin.Y) * cosine);
        // Each segment is written as Kind|start|end, followed by center|direction for arcs or "n"
        // when there is no center.
        return string.Join(";", bar.Segments.Select(p =>
            p.Kind + "|" + Local(p.StartMm) + "|" + Local(p.EndMm) + "|" + (p.CenterMm is { } c ? Local(c) + "|" + p.CounterClockwise : "n")));
    }

    // Polyline preview of the bar path; arcs are sampled in steps of at most 7.5 degrees
    // and at least four steps per arc.
    private static IReadOnlyList<Point2> Sketch(BarCurveDocument bar)
    {
        List<Point2> sketch = [];
        foreach (BarPathSegment p in bar.Segments)
        {
            // The path's starting point is added once; each later segment contributes only its
            // interior and end points.
            if (sketch.Count == 0) sketch.Add(p.StartMm);
            if (p.Kind == BarPathSegmentKinds.Line)
            {
                sketch.Add(p.EndMm);
                continue;
            }
            // Any segment that is not a Line is drawn as an arc around CenterMm.
            Point2 center = p.CenterMm!.Value;
            double radius = center.DistanceTo(p.StartMm), start = Math.Atan2(p.StartMm.Y - center.Y, p.StartMm.X - center.X);
            double sweep = Math.Atan2(p.EndMm.Y - center.Y, p.EndMm.X - center.X) - start;
            // The sweep is normalised to (0, 2π] for counterclockwise arcs and to [-2π, 0) for
            // clockwise arcs. When start equals end, the result is a full circle.
            if (p.CounterClockwise) { while (sweep <= 0) sweep += Math.PI * 2; }
            else while (sweep >= 0) sweep -= Math.PI * 2;
            // PI/24 is 7.5°. A 90° arc gives 12 steps: 11 interior points plus the end point.
            int steps = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 24)));
            for (int i = 1; i < steps; i++)
            {
                double angle = start + sweep * i / steps;
                sketch.Add(new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
            }
            sketch.Add(p.EndMm);
        }
        return sketch;
    }

    internal static string Number(double value)
    {
        // Rounding to five decimals and mapping a result of zero to plain 0 keeps keys stable. For
        // example, -0.000001 prints as "0" and 1.50000 as "1.5", always with a dot separator.
        double rounded = Math.Round(value, 5);
        return (rounded == 0 ? 0 : rounded).ToString("0.#####", CultureInfo.InvariantCulture);
    }
}
