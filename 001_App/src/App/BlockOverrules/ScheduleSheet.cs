/*
 * Draws a drawing schedule as lines and MText inside a new block definition and can insert a
 * reference to it. CreateScheduleBlock works downward from y = 0 across a fixed 300-unit width. It
 * lays out a title band, a header row, one row per report row, a totals line and an optional recap
 * table. Row heights grow to fit bar sketches, cut plans and wrapped text. Cells that hold a bar
 * or a cut are drawn as scaled graphics in place of text. InsertScheduleBlock places the
 * definition in the current space under the UCS and stamps the reference with the report.
 */
using System;
using System.Linq;
using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Localization;
using GalbeTor.Core.Detailing;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;

namespace App.BlockOverrules;

internal static class ScheduleSheet
{
    /// <summary>The opening of the alert a schedule block shows when it could not be refreshed.</summary>
    internal const string ELine = "The schedule could not be refreshed.";

    internal static BlockReference InsertScheduleBlock(
        Database db, Transaction tr, DrawingSchedule report, Point3d point, Matrix3d ucs, double textScale)
    {
        var id = CreateScheduleBlock(db, tr, report);
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        // The block is drawn at unit size, so textScale is applied as a uniform scale on the
        // reference.
        var reference = new BlockReference(Point3d.Origin, id)
        {
            ScaleFactors = new Scale3d(textScale)
        };
        // Transforming by the UCS orients and scales the reference; Position is then reset to the
        // picked point mapped through the same matrix, replacing the translation.
        reference.TransformBy(ucs);
        reference.Position = point.TransformBy(ucs);
        space.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        DocumentScheduleSync.StampBlockReference(reference, tr, report, space.ObjectId);
        return reference;
    }

    internal static ObjectId CreateScheduleBlock(Database db, Transaction tr, DrawingSchedule report)
    {
        // Reports over 2500 rows are refused before anything is added to the database.
        if (report.Rows.Count > 2500) throw new ArgumentException(Messages.ReportTableTooLarge);
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        var block = new BlockTableRecord
        {
            Name = Messages.ReportBlockPrefix + Guid.NewGuid().ToString("N")
        };
        table.Add(block);
        tr.AddNewlyCreatedDBObject(block, true);
        void AddEntity(Entity e)
        {
            e.SetDatabaseDefaults(db);
            // Colour index 256 is ByLayer, so the drawn schedule follows the layer of the
            // reference it sits in.
            e.ColorIndex = 256;
            e.LinetypeId = db.ContinuousLinetype;
            block.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }
        void AddLine(double x, double y, double xx, double yy)
        {
            AddEntity(new Line(new Point3d(x, y, 0), new Point3d(xx, yy, 0)));
        }
        void AddText(string text, double x, double top, double width, double height = 2.5)
        {
            // Empty or null text adds nothing; the MText width is never below 2.
            if (string.IsNullOrEmpty(text)) return;
            AddEntity(new MText { Location = new Point3d(x, top, 0), TextHeight = height,
                Width = Math.Max(2, width), Attachment = AttachmentPoint.TopLeft, Contents = NormalizeText(text) });
        }
        var settings = GalbeTorSettingsStore.Load();
        var scale = DocumentStartup.GetUnitFactor(db, settings.LengthUnit);
        // A unit factor of 1000 selects metres, 10 centimetres, and any other value millimetres.
        var lengthUnit = scale == 1000 ? Messages.Meter : scale == 10 ? Messages.Centimeter : Messages.Millimeter;
        // Only reinforcement headers have their length suffix swapped for the bracketed unit;
        // other headers pass through unchanged.
        string ApplyLengthUnit(string header) => header.StartsWith(Messages.DrawingReinforcement, StringComparison.OrdinalIgnoreCase)
            ? header.Replace(Messages.LengthSuffix, Messages.LengthColumnOpen + lengthUnit + Messages.LengthColumnClose)
            : header;
        var headers = report.Headers.Select(ApplyLengthUnit).ToArray();
        var totalWeight = report.ColumnWeights.Sum();
        var tableWidth = 300.0;
        // Column widths share the fixed width in proportion to their weights: weights 1, 2, 1 sum
        // to 4 and give 75, 150 and 75.
        var widths = report.ColumnWeights.Select(w => tableWidth * w / totalWeight).ToArray();
        // Title band from y = 12 down to 0; its bottom edge is the top line of the header row
        // drawn next.
        AddLine(0, 12, tableWidth, 12);
        AddLine(0, 12, 0, 0);
        AddLine(tableWidth, 12, tableWidth, 0);
        AddText(report.Title, 1.5, 9, tableWidth - 3, 3.0);
        void AddRow(string[] cells, double top, double height, DrawingScheduleRow data = null)
        {
            // Each row draws its own top and bottom edges, so adjacent rows overlap on a shared
            // line.
            AddLine(0, top, tableWidth, top);
            AddLine(0, top - height, tableWidth, top - height);
            var x = 0.0;
            for (var i = 0; i < widths.Length; i++)
            {
                AddLine(x, top, x, top - height);
                // Because && binds tighter than ||, a graphic replaces text in the reinforcement
                // column when the row has a bar, or in column 1 when it has a cut; header and
                // recap rows pass no data and always get text.
                if ((data?.Bar is not null && report.Headers[i]
                        .StartsWith(Messages.DrawingReinforcement, StringComparison.OrdinalIgnoreCase))
                    || (data?.Cut is not null && i == 1)
                    && data is not null)
                {
                    // The graphic is inset by 2 on every side of the cell.
                    AddRowGraphic(data, x + 2, top - 2, widths[i] - 4, height - 4);
                }
                else if (!string.IsNullOrEmpty(cells[i])) AddEntity(new MText
                {
                    Location = new Point3d(x + widths[i] / 2, top - height / 2, 0),
                    TextHeight = 2.5,
                    Width = Math.Max(2, widths[i] - 3),
                    Attachment = AttachmentPoint.MiddleCenter,
                    Contents = NormalizeText(cells[i])
                });
                x += widths[i];
            }
            AddLine(tableWidth, top, tableWidth, top - height);
        }
        void AddRowGraphic(DrawingScheduleRow row, double x, double top, double w, double h)
        {
            if (row.Bar is { SketchMm.Count: > 1 } b)
            {
                var points = b.SketchMm;
                var minX = points.Min(p => p.X);
                var minY = points.Min(p => p.Y);
                var dx = points.Max(p => p.X) - minX;
                var dy = points.Max(p => p.Y) - minY;
                // The scale fits the sketch's bounding box into the cell less margins, with Max(1,
                // …) guarding a zero extent. For a 100 by 30 cell and a 920-wide flat sketch, fit
                // = min(92/920, 20/1) = 0.1.
                var fit = Math.Min((w - 8) / Math.Max(1, dx), (h - 10) / Math.Max(1, dy));
                // Maps sketch points so the bounding-box centre lands on the cell centre.
                Point2 Map(Point2 p) => new(
                    x + w / 2 + (p.X - minX - dx / 2) * fit,
                    top - h / 2 + (p.Y - minY - dy / 2) * fit);
                // Segments join consecutive points only, so the sketch stays open.
                for (var p = 1; p < points.Count; p++)
                {
                    var a = Map(points[p - 1]);
                    var c = Map(points[p]);
                    AddLine(a.X, a.Y, c.X, c.Y);
                }
                if (report.ShowDimensions)
                {
                    foreach (var label in ReinforcementDrawingLayout
                                 .CompactLabels(b, 3 / fit, lengthUnit))
                    {
                        var p = Map(label.PositionMm);
                        AddEntity(new MText
                        {
                            Location = new Point3d(p.X, p.Y, 0),
                            TextHeight = 2,
                            Width = Math.Max(12, w / 2),
                            Rotation = label.RotationRadians,
                            Attachment = AttachmentPoint.MiddleCenter,
                            Contents = NormalizeText(label.Text)
                        });
                    }
                }
            }
            if (row.Cut is { } piece)
            {
                var stockLength = piece.Plan.StockLengthMm;
                var stockWidth = piece.Plan.StockWidthMm;
                // The stock sheet is scaled to fit both cell dimensions and then centred in the
                // cell.
                var fit = Math.Min(w / stockLength, h / stockWidth);
                x += (w - stockLength * fit) / 2;
                top -= (h - stockWidth * fit) / 2;
                var baseY = top - stockWidth * fit;
                AddLine(x, top, x + stockLength * fit, top);
                AddLine(x, baseY, x + stockLength * fit, baseY);
                AddLine(x, baseY, x, top);
                AddLine(x + stockLength * fit, baseY, x + stockLength * fit, top);
                foreach (var pp in piece.Pieces)
                {
                    // Single requires exactly one layout panel per number and throws otherwise.
                    var panel = piece.Layout.Panels.Single(p => p.Number == pp.PanelNumber);
                    Point2 MapCutPoint(Point2 p) => new(
                        x + (p.X - pp.SourceMinimumMm.X + pp.StockOriginMm.X) * fit,
                        baseY + (p.Y - pp.SourceMinimumMm.Y + pp.StockOriginMm.Y) * fit);
                    foreach (var ring in panel.CutRingsMm)
                    {
                        for (var p = 0; p < ring.Length; p++)
                        {
                            var a = MapCutPoint(ring[p]);
                            // The modulo closes each ring by joining its last point back to its
                            // first.
                            var c = MapCutPoint(ring[(p + 1) % ring.Length]);
                            AddLine(a.X, a.Y, c.X, c.Y);
                        }
                    }
                    AddText(
                        MeshCutList.Mark(piece.Area, pp.PanelNumber),
                        x + pp.StockOriginMm.X * fit + 1,
                        baseY + (pp.StockOriginMm.Y + pp.WidthMm) * fit - 1,
                        20,
                        2);
                }
            }
        }
        var rowTop = 0.0;
        AddRow(headers, rowTop, 14);
        rowTop -= 14;
        foreach (var r in report.Rows)
        {
            // Cut rows start at 55 and other rows at 12, before the sketch and text checks below
            // can raise the height.
            var height = r.Cut != null ? 55.0 : 12.0;
            if (r.Bar is { SketchMm.Count: > 1 } sketch)
            {
                var index = Array.FindIndex(
                    report.Headers,
                    header => header.StartsWith(
                        Messages.DrawingReinforcement, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    const double footprint = 40;
                    var sketchWidth = sketch.SketchMm.Max(p => p.X)
                        - sketch.SketchMm.Min(p => p.X);
                    var sketchHeight = sketch.SketchMm.Max(p => p.Y)
                        - sketch.SketchMm.Min(p => p.Y);
                    // A sketch row's height follows the sketch aspect within the reinforcement
                    // column, clamped to 18..40. A 72-wide column and a 1000 by 200 sketch give 60
                    // × 0.2 + 14 = 26.
                    height = Math.Clamp(
                        (widths[index] - 12) * sketchHeight / Math.Max(1, sketchWidth) + 14,
                        18,
                        footprint);
                }
            }
            for (var i = 0; i < r.Cells.Length; i++)
            {
                // Estimates wrapping at 1.5 units per character and 4 units per line plus 4. A
                // 75-wide cell fits 48 characters, so 100 characters take 3 lines and need a
                // height of 16.
                var chars = Math.Max(1, (int)((widths[i] - 3) / 1.5));
                var lines = r.Cells[i].Split('\n').Sum(s => Math.Max(1, (int)Math.Ceiling(s.Length / (double)chars)));
                height = Math.Max(height, lines * 4 + 4);
            }
            AddRow(r.Cells, rowTop, height, r);
            rowTop -= height;
        }
        // Totals text hangs 3 units below the last row.
        AddText(report.Totals, 0, rowTop - 3, tableWidth, 2.5);
        var recap = report.Recap;
        if (recap is not null)
        {
            // Leaves a 12-unit gap under the table for the totals, then a 12-unit recap title
            // band.
            rowTop -= 24;
            AddLine(0, rowTop + 12, tableWidth, rowTop + 12);
            AddLine(0, rowTop + 12, 0, rowTop);
            AddLine(tableWidth, rowTop + 12, tableWidth, rowTop);
            AddText(recap.Title, 1.5, rowTop + 9, tableWidth - 3, 3.0);
            // Widths are recomputed from the recap's own weights, and recap rows use a fixed
            // height of 12 with no graphics or wrap check.
            widths = recap.ColumnWeights
                .Select(w => tableWidth * w / recap.ColumnWeights.Sum()).ToArray();
            AddRow(recap.Headers, rowTop, 14);
            rowTop -= 14;
            foreach (var r in recap.Rows)
            {
                AddRow(r.Cells, rowTop, 12);
                rowTop -= 12;
            }
        }
        return block.ObjectId;
    }

    /// <summary>
    /// Escapes braces so MText shows them literally, turns %%d into the MText Unicode escape for
    /// the degree sign and %%p into ±, and turns \P into a newline. Braces go first so the inserted
    /// escapes are not changed.
    /// </summary>
    internal static string NormalizeText(string value)
        => value.Replace("{", "\\{")
            .Replace("}", "\\}")
            .Replace("%%d", "\\U+00B0")
            .Replace("%%p", "\u00B1")
            .Replace("\\P", "\n");
}
