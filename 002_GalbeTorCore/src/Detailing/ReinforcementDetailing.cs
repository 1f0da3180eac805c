/*
 * Turns bar bending schedule rows into consolidated schedules and quoted CSV text, and works out
 * where dimension labels sit on a bar sketch. Consolidate and ScheduleCsv both run
 * ValidatePositions first. It throws when rows that share a position and mark differ in role,
 * grade, diameter, length or shape signature. Signature reduces a sketch to a key that stays the
 * same for copies that are only moved or rotated. Each CSV export builds string rows, then Csv
 * quotes every cell and first sends the listed text columns through SpreadsheetCsv.Text. Labels
 * places a label for each arc and each non-degenerate straight dimension, and CompactLabels reuses
 * that placement with bare numeric texts.
 */
using System.Globalization;
using System.Text;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Pure deterministic reinforcement consolidation, scheduling and CSV export.</summary>
public static class ReinforcementDetailing
{
    public static IReadOnlyList<BarBendingScheduleRow> Consolidate(
        IEnumerable<BarBendingScheduleRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Materialized once because both validation and grouping enumerate the rows.
        var values = rows.ToArray();
        ValidatePositions(values);
        // Rows merge only when all of these match: mark (ignoring case), role, grade, diameter,
        // element, group, shape, length rounded to 0.001 mm, sketch signature, cutting status and
        // verified cut length. The first row of each group is kept, and only Quantity,
        // TotalLengthMm and EstimatedMassKg are summed. For example, rows a1 and A1 with 4 and 6
        // pieces and otherwise equal keys become one row of 10 pieces that keeps the first row's
        // mark spelling.
        return values
            .GroupBy(r => (Mark: r.Mark.ToUpperInvariant(), r.Role, r.SteelGrade, r.DiameterMm,
                r.ElementId, r.ElementGroup, r.Shape,
                Length: Math.Round(r.CenterlineLengthMm, 3), Sketch: Signature(r), r.CuttingStatus,
                r.VerifiedCutLengthMm))
            .Select(g => g.First() with
            {
                Quantity = g.Sum(r => r.Quantity),
                TotalLengthMm = g.Sum(r => r.TotalLengthMm),
                EstimatedMassKg = g.Sum(r => r.EstimatedMassKg)
            })
            .OrderBy(r => r.Mark, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.ElementGroup)
            .ToArray();
    }

    /// <summary>
    /// Diameter must match exactly, while centerline lengths may differ by less than 0.001 mm.
    /// Mark, element and cutting data are not compared here.
    /// </summary>
    public static bool Compatible(
        BarBendingScheduleRow a,
        BarBendingScheduleRow b)
        => a.Role == b.Role && a.SteelGrade == b.SteelGrade
           && a.DiameterMm == b.DiameterMm
           && Math.Abs(a.CenterlineLengthMm - b.CenterlineLengthMm) < 1e-3
           && Signature(a) == Signature(b);

    /// <summary>
    /// Validates consistency only for the same element position and mark.
    /// This prevents distinct elements with equal marks from being falsely rejected.
    /// </summary>
    public static void ValidatePositions(IEnumerable<BarBendingScheduleRow> rows)
    {
        // ElementId is compared as is, while the fallback element group and the mark are compared
        // ignoring case.
        foreach (var group in rows.GroupBy(r => (
                     Position: r.ElementId ?? r.ElementGroup.ToUpperInvariant(),
                     Mark: r.Mark.ToUpperInvariant())))
        {
            // Every row is checked against the group's first row, so that row sets the reference
            // values and the error names its mark.
            if (group.Any(r => !Compatible(group.First(), r)))
            throw new InvalidOperationException(
                $"Reinforcement mark {group.First().Mark} is inconsistent in its position.");
        }
    }

    private static string Signature(BarBendingScheduleRow a)
    {
        // An analytical shape key, when present, is returned unchanged and the sketch points are
        // not looked at.
        if (a.AnalyticalShapeKey is not null) return a.AnalyticalShapeKey;
        if (a.SketchMm.Count == 0) return "n/a";
        var origin = a.SketchMm[0];
        // The first point more than 1e-8 mm from the origin fixes the reference direction, so
        // coincident leading points are skipped.
        var direction = a.SketchMm.Skip(1)
            .FirstOrDefault(p => p.DistanceTo(origin) > 1e-8);
        // Each point is shifted so the origin sits at zero, then rotated by minus this angle,
        // which puts the first segment on the positive X axis. Shapes that differ only by
        // translation or rotation then give the same text, while a mirror image gets negated Y
        // values. For example, origin (10,10) and next point (10,20) give an angle of π/2, cos 0
        // and sin 1, and the next point maps to (10, 0).
        var angle = Math.Atan2(
            direction.Y - origin.Y,
            direction.X - origin.X);
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        // Numbers are written as the analytical shape key writes them, so the key text ignores
        // floating-point noise and does not depend on the current culture.
        return string.Join(";", a.SketchMm.Select(p =>
            BarBendingSchedule.Number((p.X - origin.X) * cos + (p.Y - origin.Y) * sin) + ","
            + BarBendingSchedule.Number(-(p.X - origin.X) * sin + (p.Y - origin.Y) * cos)));
    }

    public static string ScheduleCsv(IEnumerable<BarBendingScheduleRow> rows,
        bool shapesOnly = false)
    {
        var values = rows.ToArray();
        // Rows are written as given, not consolidated, after the same position check Consolidate
        // uses.
        ValidatePositions(values);
        string[] header = shapesOnly
            ? ["Mark", "Member", "Steel", "Diameter mm", "Shape",
               "Type and dimensions mm", "Cut m", "Qty", "Cutting status"]
            : ["Mark", "Member", "Steel", "Diameter mm", "Cut m", "Qty",
               "Total m", "Mass kg", "Cutting status"];
        // Shape rows list each arc as radius and sweep, with missing values printed as 0, and
        // every other dimension as label = length, joined by " | ". The cut length is converted
        // from mm to m.
        IEnumerable<string[]> data = values.Select(r => shapesOnly
            ? new[] { r.Mark, r.ElementGroup, r.SteelGrade, Num(r.DiameterMm), r.Shape,
                string.Join(
                    " | ",
                    r.Dimensions.Select(d => d.Kind == BarBendingDimensionKinds.Arc
                        ? FormattableString.Invariant(
                            $"{d.Label}: R {Num(d.RadiusMm ?? 0)} mm, θ {Num(d.SweepDegrees ?? 0)}°")
                        : d.Label + " = " + Num(d.LengthMm))),
                Num(r.CenterlineLengthMm / 1000),
                r.Quantity.ToString(CultureInfo.InvariantCulture), r.CuttingStatus }
            : [r.Mark, r.ElementGroup, r.SteelGrade, Num(r.DiameterMm),
               Num(r.CenterlineLengthMm / 1000),
               r.Quantity.ToString(CultureInfo.InvariantCulture),
               Num(r.TotalLengthMm / 1000), Num(r.EstimatedMassKg), r.CuttingStatus]);
        // Text columns are Mark, Member, Steel, Shape, Type and dimensions and Cutting status for
        // shape output, otherwise Mark, Member, Steel and Cutting status. The int[] cast gives the
        // conditional a type, since collection expressions have none on their own.
        return Csv(header, data, shapesOnly ? [0, 1, 2, 4, 5, 8] : (int[])[0, 1, 2, 8]);
    }

    /// <summary>
    /// Totals come from ReinforcementRecap.Build, and only the Steel column is treated as text.
    /// </summary>
    public static string RecapCsv(IEnumerable<BarBendingScheduleRow> rows)
        => Csv(["Steel", "Diameter mm", "Qty", "Total m", "Mass kg"],
            ReinforcementRecap.Build(rows).Select(r => new[] {
                r.SteelGrade, Num(r.DiameterMm),
                r.Pieces.ToString(CultureInfo.InvariantCulture), Num(r.TotalLengthM),
                Num(r.EstimatedMassKg) }),
            [0]);

    /// <summary>
    /// Writes one line per mesh row, and a missing purchased mass prints as n/a. Columns Host
    /// through Steel, plus Product source and Lap basis, are text.
    /// </summary>
    public static string MeshCsv(IEnumerable<MeshScheduleRow> rows)
        => Csv(["Host", "Member", "Location", "Product", "Steel", "Sheets", "Net m²",
                "Installed m²", "Purchased m²", "Overlap m²", "Cutoffs m²", "Mass kg",
                "Lap X mm", "Lap Y mm", "Angle °", "Product source", "Lap basis",
                "Stock length mm", "Stock width mm"],
            rows.Select(r => new[] { r.Handle, r.Element, r.Location, r.Product, r.SteelGrade,
                r.Sheets.ToString(CultureInfo.InvariantCulture), Num(r.NetAreaM2),
                Num(r.InstalledAreaM2), Num(r.PurchasedAreaM2), Num(r.OverlapAreaM2),
                Num(r.CutoffsM2), r.PurchasedMassKg is { } m ? Num(m) : "n/a",
                Num(r.LapXmm), Num(r.LapYmm), Num(r.AngleDegrees), r.ProductSource, r.LapBasis,
                Num(r.StockLengthMm), Num(r.StockWidthMm) }),
            [0, 1, 2, 3, 4, 15, 16]);

    /// <summary>
    /// Text columns here are Product, Steel and Source.
    /// </summary>
    public static string MeshMaterialsCsv(IEnumerable<MeshScheduleRow> rows)
        => Csv(["Product", "Steel", "Stock length mm", "Stock width mm", "Sheets", "Net m²",
                "Purchased m²", "Mass kg", "Source"],
            MeshMaterialTotal.Build(rows).Select(r => new[] { r.Product, r.Grade,
                Num(r.LengthMm), Num(r.WidthMm),
                r.Sheets.ToString(CultureInfo.InvariantCulture), Num(r.NetAreaM2),
                Num(r.PurchasedAreaM2), r.PurchasedMassKg is { } m ? Num(m) : "n/a", r.Source }),
            [0, 1, 8]);


    /// <summary>
    /// Gives at most three decimals with trailing zeros dropped, in the invariant culture: 12.3456
    /// gives 12.346 and 2.0 gives 2.
    /// </summary>
    private static string Num(double a)
        => a.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Csv(
        string[] header,
        IEnumerable<string[]> data,
        int[] textColumns)
    {
        var b = new StringBuilder();
        // Header cells are quoted but never passed through SpreadsheetCsv.Text.
        b.AppendLine(string.Join(",", header.Select(Cell)));
        foreach (var row in data)
            b.AppendLine(string.Join(",",
                row.Select((value, i) => Cell(
                    textColumns.Contains(i) ? SpreadsheetCsv.Text(value) : value))));
        return b.ToString();
    }

    /// <summary>
    /// Wraps the value in quotes and doubles inner quotes, so a"b becomes "a""b", and commas or
    /// line breaks inside stay within the cell.
    /// </summary>
    internal static string Cell(string a)
        => "\"" + a.Replace("\"", "\"\"") + "\"";
}

/// <summary>
/// Holds a label's text, its anchor point in sketch millimetres and its rotation in radians.
/// </summary>
public sealed record ReinforcementDimensionLabel(
    string Text,
    Point2 PositionMm,
    double RotationRadians
);

public static class ReinforcementDrawingLayout
{
    /// <summary>Places compact rotated dimensions in a consistent outside direction.</summary>
    public static IReadOnlyList<ReinforcementDimensionLabel> CompactLabels(
        GalbeTor.Core.Detailing.BarBendingScheduleRow row,
        double offsetMm,
        string lengthUnit)
    {
        // Arcs and zero-length straight spans, the same spans Labels would skip, are removed
        // first, so label i matches filtered dimension i.
        var straight = row with
        {
            Dimensions = row.Dimensions
                .Where(d => d.Kind == BarBendingDimensionKinds.Straight
                            && d.StartMm.DistanceTo(d.EndMm) > 1e-9)
                .ToArray()
        };
        var generic = Labels(straight, offsetMm, lengthUnit);
        var factor = DrawingUnits.Factor(lengthUnit);
        // Only the text is replaced, with the bare length in the drawing unit and no label or unit
        // suffix. Position and rotation come from Labels.
        return generic.Select((label, index) => label with
        {
            Text = (straight.Dimensions[index].LengthMm / factor)
                .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
        }).ToArray();
    }

    public static IReadOnlyList<ReinforcementDimensionLabel> Labels(
        GalbeTor.Core.Detailing.BarBendingScheduleRow row,
        double offsetMm,
        string lengthUnit)
    {
        // Zero, negative, NaN and infinite offsets are rejected.
        if (!double.IsFinite(offsetMm) || offsetMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(offsetMm));
        var factor = DrawingUnits.Factor(lengthUnit);
        // With fewer than two sketch points no labels are produced, even if dimensions exist.
        if (row.SketchMm.Count < 2) return [];
        var minX = row.SketchMm.Min(p => p.X);
        var maxX = row.SketchMm.Max(p => p.X);
        var maxY = row.SketchMm.Max(p => p.Y);
        var minY = row.SketchMm.Min(p => p.Y);
        // The center of the sketch's bounding box decides which side counts as outside.
        var center = new Point2((minX + maxX) / 2, (minY + maxY) / 2);
        var output = new List<ReinforcementDimensionLabel>();
        var arcLabel = 0;
        foreach (var item in row.Dimensions)
        {
            if (item.Kind == BarBendingDimensionKinds.Arc)
            {
                // Arc labels are unrotated and stacked down the right of the box, two offsets
                // apart. With offset 50, maxX 1000 and maxY 400, the first sits at (1050, 400) and
                // the second at (1050, 300).
                output.Add(new ReinforcementDimensionLabel(
                    $"{item.Label}: R {(item.RadiusMm / factor):0.###}{lengthUnit}, θ {item.SweepDegrees:0.#}°",
                    new Point2(maxX + offsetMm, maxY - arcLabel++ * offsetMm * 2),
                    0));
                continue;
            }
            var dx = item.EndMm.X - item.StartMm.X;
            var dy = item.EndMm.Y - item.StartMm.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // The measured span is used only for direction and for skipping, and the text shows
            // LengthMm.
            if (length < 1e-9) continue;
            var mx = (item.StartMm.X + item.EndMm.X) / 2;
            var my = (item.StartMm.Y + item.EndMm.Y) / 2;
            var nx = -dy / length;
            var ny = dx / length;
            // (nx, ny) is the unit left normal of the span, flipped when it points toward the box
            // center. For a span from (0,0) to (100,0) with center (50,50), the normal (0,1) gives
            // -50, so it flips to (0,-1) and the label lands below the bar.
            if (nx * (mx - center.X) + ny * (my - center.Y) < 0)
            {
                nx = -nx;
                ny = -ny;
            }
            // Rotation is folded into (-π/2, π/2] so text never reads upside down. A right-to-left
            // span at π becomes 0, and a downward span at -π/2 becomes π/2.
            var rotation = Math.Atan2(dy, dx);
            while (rotation > Math.PI / 2) rotation -= Math.PI;
            while (rotation <= -Math.PI / 2) rotation += Math.PI;
            output.Add(new ReinforcementDimensionLabel(
                $"{item.Label} = {(item.LengthMm / factor):0.###}{lengthUnit}",
                new Point2(mx + nx * offsetMm, my + ny * offsetMm),
                rotation));
        }
        return output;
    }
}
