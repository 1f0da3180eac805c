/*
 * Splits a planned mesh area along a two-point axis into two separately planned areas, and turns
 * planned schedule rows into a cut list with one entry per stock sheet and a CSV export. Split
 * works in a frame aligned to the axis. It builds one padded strip per side, clips each strip to
 * any existing zone mask, and copies the source with that strip as its mask and a fixed plan
 * angle. Build pairs each row with its layout and cutting plan. Csv then writes one line for each
 * piece of each entry.
 */
using System.Globalization;
using Clipper2Lib;
using GalbeTor.Geometry;
namespace GalbeTor.Core.Detailing;

public static class MeshAreaSplitter
{
    /// <summary>
    /// Local y is positive to the left of the start-to-end direction. The first result takes the
    /// right side and the second takes the left. Each reaches half of lapMm past the axis, so the
    /// two overlap by lapMm; for example, lapMm 300 gives local masks y ≤ 150 and y ≥ -150. Every
    /// failed check throws ArgumentException.
    /// </summary>
    public static (MeshAreaDocument First, MeshAreaDocument Second) Split(
        MeshAreaDocument source, Point2 start, Point2 end, double lapMm = 0)
    {
        source.Validate();
        if (source.Options.SingleSheet)
            throw new ArgumentException("Only a contiguous two-dimensional area can be split.");
        if (!double.IsFinite(lapMm) || lapMm < 0 || lapMm > 20000 ||
            !double.IsFinite(start.X) || !double.IsFinite(start.Y) ||
            !double.IsFinite(end.X) || !double.IsFinite(end.Y) || start.DistanceTo(end) < 1)
            throw new ArgumentException("Split requires finite points at least 1 mm apart and a finite overlap up to 20 m.");
        // A nonzero overlap must be at least the larger installation lap, so zero is the only
        // value allowed below it.
        if (lapMm > 0 && lapMm < Math.Max(source.Options.LapXmm, source.Options.LapYmm))
            throw new ArgumentException("Split overlap must be at least as large as the applicable installation lap.");
        // This is the unit axis direction. Local rotates a world point into axis coordinates, and
        // World is its inverse. For example, start (0,0) and end (0,10) give dx 0 and dy 1, so
        // world (5,0) maps to local (0,-5), on the first side.
        double dx = (end.X - start.X) / start.DistanceTo(end), dy = (end.Y - start.Y) / start.DistanceTo(end);
        Point2 Local(Point2 p) => new(
            (p.X - start.X) * dx + (p.Y - start.Y) * dy,
            -(p.X - start.X) * dy + (p.Y - start.Y) * dx);
        Point2 World(double x, double y) => new(start.X + x * dx - y * dy,
            start.Y + x * dy + y * dx);
        var local = source.Boundary.Outer.Select(Local).ToArray();
        // The 100 mm padding lets each strip cover the whole outer boundary on its side.
        double x0 = local.Min(p => p.X) - 100, x1 = local.Max(p => p.X) + 100;
        double minY = local.Min(p => p.Y) - 100, maxY = local.Max(p => p.Y) + 100;
        const double tolerance = .002;
        // The outer boundary needs vertices more than 0.002 mm on both sides, so an axis that only
        // touches or misses the area is rejected.
        if (local.Min(p => p.Y) >= -tolerance || local.Max(p => p.Y) <= tolerance)
            throw new ArgumentException("The two-point axis must pass through the selected area.");
        // Both halves are planned at the angle chosen for the whole area, with auto orientation
        // and quarter turns switched off.
        var options = source.Options with
        {
            AngleDegrees = MeshAreaPlanner.Plan(
                source.Boundary, source.Product, source.Options).AngleDegrees,
            AutoOrientation = false,
            AllowQuarterTurn = false,
        };
        // Builds a strip between two local y levels as a world rectangle. If a zone mask exists,
        // the strip is intersected with it at three decimal places, and the result must be exactly
        // one polygon.
        Point2[] Band(double bottom, double top)
        {
            var mask = new[] { World(x0, bottom), World(x1, bottom), World(x1, top), World(x0, top) };
            if (source.Boundary.ZoneMask is not { } k) return mask;
            PathsD subject = new() { PathD(mask) }, clip = new() { PathD(k) };
            var kept = Clipper.Intersect(subject, clip, FillRule.NonZero, 3);
            if (kept.Count != 1) throw new ArgumentException("A split must leave one contiguous area on each side.");
            return kept[0].Select(p => new Point2(p.x, p.y)).ToArray();
        }
        MeshAreaDocument Part(Point2[] mask)
        {
            var part = source with
            {
                Id = Guid.NewGuid().ToString("N"), Options = options,
                Boundary = source.Boundary with { ZoneMask = mask },
            };
            MeshAreaPlanner.InsetRegion(part.Boundary, part.Options.CoverMm);
            return part;
        }
        var first = Part(Band(minY, lapMm / 2));
        var second = Part(Band(-lapMm / 2, maxY));
        MeshAreaPlanner.InsetRegion(source.Boundary with { ZoneMask = Band(minY, 0) }, source.Options.CoverMm);
        MeshAreaPlanner.InsetRegion(source.Boundary with { ZoneMask = Band(0, maxY) }, source.Options.CoverMm);
        return (first, second);
    }
    internal static PathD PathD(Point2[] points) => new(points.Select(p => new PointD(p.X, p.Y)));
}

/// <summary>One physical trim from a sheet-specific solution of a planned mesh area.</summary>
public sealed record MeshCutListEntry(
    MeshScheduleRow Area, MeshLayout Layout, MeshCuttingPlan Plan, int Sheet, int Repetitions)
{
    /// <summary>
    /// Filters to this entry's sheet, and builds a new array on every access.
    /// </summary>
    public IReadOnlyList<MeshCutPiece> Pieces =>
        Plan.Pieces.Where(p => p.SheetNumber == Sheet).ToArray();

    public string Dimensions => string.Join(", ", Pieces.Select(p =>
        $"{MeshCutList.Mark(Area, p.PanelNumber)}-{p.LengthMm:F0}x{p.WidthMm:F0}"));
}

public static class MeshCutList
{
    /// <summary>
    /// The source's sheet mark takes precedence; otherwise panel 3 becomes P3.
    /// </summary>
    public static string Mark(MeshScheduleRow row, int number)
    {
        return row.CuttingSource?.SheetMark ?? $"P{number}";
    }

    /// <summary>
    /// Rows that lack a cutting source or layout throw. The layout's own plan is used when it has
    /// one. Each stock sheet becomes an entry numbered from 1; for example, 12 row sheets over 3
    /// stock sheets give 3 entries with 4 repetitions each.
    /// </summary>
    public static IReadOnlyList<MeshCutListEntry> Build(IEnumerable<MeshScheduleRow> rows)
    {
        var entries = new List<MeshCutListEntry>();
        foreach (var row in rows)
        {
            var source = row.CuttingSource ?? throw new ArgumentException(
                $"{row.Handle} has no exact placement source.");
            var layout = row.CuttingLayout ?? throw new ArgumentException(
                $"{row.Handle} has no exact placement source.");
            var plan = layout.CuttingPlan ?? MeshCuttingPlanner.Plan(layout, source.Product);
            // The row's sheets are the layout's own (its plan's stock sheets, else its panels) times
            // the element count, so this gives that count; a plan with no stock sheets counts once.
            int repetitions = plan.StockSheets == 0 ? 1 : row.Sheets / (layout.CuttingPlan?.StockSheets ?? layout.Panels.Count);
            for (int i = 1; i <= plan.StockSheets; i++)
                entries.Add(new MeshCutListEntry(row, layout, plan, i, repetitions));
        }
        return entries;
    }

    /// <summary>
    /// Writes a header plus one line per piece, joined with CRLF and with no trailing break, so an
    /// empty input yields only the header. The source minimum is rotated by the layout angle before
    /// it is written.
    /// </summary>
    public static string Csv(IEnumerable<MeshScheduleRow> rows)
    {
        var lines = new List<string> { "Area,Bay,Product,Sheet,Repetition,Panel,LengthMm,WidthMm,StockXmm,StockYmm,SourceMinXmm,SourceMinYmm,AngleDeg" };
        foreach (var entry in Build(rows))
            foreach (var p in entry.Pieces)
                lines.Add(string.Join(",", Text(entry.Area.Handle), Text(entry.Area.Element), Text(entry.Area.Product),
                    entry.Sheet, entry.Repetitions, Text(Mark(entry.Area, p.PanelNumber)), Number(p.LengthMm), Number(p.WidthMm), Number(p.StockOriginMm.X), Number(p.StockOriginMm.Y),
                    Number(MeshAreaPlanner.Rotate(p.SourceMinimumMm, entry.Layout.AngleDegrees).X), Number(MeshAreaPlanner.Rotate(p.SourceMinimumMm, entry.Layout.AngleDegrees).Y),
                    Number(entry.Layout.AngleDegrees)));
        return string.Join("\r\n", lines);
    }
    /// <summary>
    /// Embedded quotes are doubled and the field is wrapped in quotes, so commas stay inside the
    /// field.
    /// </summary>
    internal static string Text(string value) => "\"" +
        SpreadsheetCsv.Text(value).Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Invariant culture fixes the decimal format regardless of locale, and F0 drops fractions, so
    /// 12.4 becomes 12.
    /// </summary>
    internal static string Number(double value) => value.ToString("F0", CultureInfo.InvariantCulture);
}

/// <summary>A required rectangular piece and its exact source point before quarter-turn rotation.</summary>
public sealed record MeshCutPiece(
    int PanelNumber, int SheetNumber, Point2 StockOriginMm, Point2 SourceMinimumMm,
    double LengthMm, double WidthMm);

/// <summary>A generated purchase/cut plan for identical stock sheets in one mesh area.</summary>
public sealed record MeshCuttingPlan(IReadOnlyList<MeshCutPiece> Pieces, int StockSheets,
                                     double StockLengthMm, double StockWidthMm)
{
    /// <summary>
    /// For example, two sheets of 6000 × 2400 give 28,800,000 mm².
    /// </summary>
    public double PurchasedAreaMm2 => StockSheets * StockLengthMm * StockWidthMm;
}
