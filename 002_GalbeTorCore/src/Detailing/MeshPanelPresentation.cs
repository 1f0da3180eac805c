/*
 * Derives annotation geometry for a mesh panel from its cut rings. Clip splits a straight line
 * into the pieces lying inside the rings, SymbolLines applies it to the bounding-box diagonal, and
 * Label searches such pieces for a spot where a rotated text box fits within the panel. Label
 * tries the full text before its first line, larger heights before smaller, longer wires before
 * shorter and midpoints before positions nearer the ends, returning the first fit.
 */
using GalbeTor.Geometry;
using Clipper2Lib;

namespace GalbeTor.Core.Detailing;

public static class MeshPanelPresentation
{
    public static IReadOnlyList<MeshWire> SymbolLines(MeshPanel panel)
    {
        var points = panel.CutRingsMm.SelectMany(r => r).ToArray();
        if (points.Length == 0) return Array.Empty<MeshWire>();
        // The diagonal runs from the lower-left to the upper-right corner of the box around every
        // ring point.
        var min = new Point2(points.Min(p => p.X), points.Min(p => p.Y));
        var max = new Point2(points.Max(p => p.X), points.Max(p => p.Y));
        return Clip(panel.CutRingsMm, min, max);
    }

    public static MeshPanelLabel? Label(MeshPanel panel, WeldedMeshProduct product, MeshDisplayStyle style, string? textOverride = null, double drawingUnitMm = 1.0)
    {
        if (!style.ShowLabels) return null;
        var points = panel.CutRingsMm.SelectMany(r => r).ToArray();
        if (points.Length == 0) return null;
        double minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        // Control characters become spaces and the text is cut to 64 characters, with an ellipsis
        // added when it was longer.
        var designation = new string(product.Designation.Select(c => char.IsControl(c) ? ' ' : c).Take(64).ToArray());
        if (product.Designation.Length > 64) designation += "…";
        // This check follows the early returns, so an unsupported unit is only rejected when a
        // label would otherwise be built.
        if (drawingUnitMm != 1.0 && drawingUnitMm != 10.0 && drawingUnitMm != 1000.0)
            throw new ArgumentException("Drawing unit must be 1, 10 or 1000 mm.");
        string unit = drawingUnitMm == 1.0 ? "mm" : drawingUnitMm == 10.0 ? "cm" : "m";
        // Cell size is the bounding box divided by the unit, e.g. 2000 by 1500 mm with a 1000 mm
        // unit prints "Cell 2 x 1.5 m".
        string text = textOverride ?? FormattableString.Invariant(
            $"Pos. {panel.Number}\n{designation}\nCell {(maxX - minX) / drawingUnitMm:0.##} x {(maxY - minY) / drawingUnitMm:0.##} {unit}");
        // Candidates are the rising diagonal, the falling diagonal and the horizontal line at
        // mid-height, each clipped to the rings.
        var lines = SymbolLines(panel)
            .Concat(Clip(panel.CutRingsMm, new Point2(minX, maxY), new Point2(maxX, minY)))
            .Concat(Clip(panel.CutRingsMm, new Point2(minX, (maxY + minY) / 2), new Point2(maxX, (maxY + minY) / 2))).ToArray();
        var polygons = new PathsD(panel.CutRingsMm.Select(r => new PathD(r.Select(p => new PointD(p.X, p.Y)))));
        string compactText = text.Split('\n')[0];
        // Distinct drops the compact variant when the text has no line break, so it is not tried
        // twice.
        foreach (var candidateText in new[] { text, compactText }.Distinct())
            foreach (var scale in new[] { 1.0, .85, .7, .5, .4, .3 })
            {
                double h = style.TextHeightMm * scale;
                // The width estimate uses the whole string length, so multi-line text is sized as
                // if on one line.
                double width = (candidateText.Length * .8 + 2) * h;
                var candidateLines = style.Mode == "drawing" ? SymbolLines(panel) : lines;
                foreach (var wire in candidateLines.OrderByDescending(l => l.Start.DistanceTo(l.End)))
                {
                    if (wire.Start.DistanceTo(wire.End) < width) continue;
                    double angle = Math.Atan2(wire.End.Y - wire.Start.Y, wire.End.X - wire.Start.X) * 180 / Math.PI;
                    foreach (var t in new double[] { .5, .35, .65, .25, .75 })
                    {
                        var offset = MeshAreaPlanner.Rotate(new Point2(0, -h * 1.6), angle);
                        var pos = new Point2(wire.Start.X + (wire.End.X - wire.Start.X) * t + offset.X,
                            wire.Start.Y + (wire.End.Y - wire.Start.Y) * t + offset.Y);
                        var rect = new PathD(new[] { new Point2(-width / 2, -h), new Point2(width / 2, -h), new Point2(width / 2, h), new Point2(-width / 2, h) }.Select(p =>
                        {
                            var q = MeshAreaPlanner.Rotate(p, angle); return new PointD(q.X + pos.X, q.Y + pos.Y);
                        }));
                        PathsD rectPaths = new PathsD();
                        rectPaths.Add(rect);
                        // The box is accepted when its part outside the panel polygons has area at
                        // most 0.1.
                        if (Math.Abs(Clipper.Area(Clipper.Difference(rectPaths, polygons, FillRule.NonZero, 3))) <= .1)
                            return new MeshPanelLabel(candidateText, pos, angle, h);
                    }
                }
            }
        return null;
    }

    private static IReadOnlyList<MeshWire> Clip(Point2[][] rings, Point2 start, Point2 end)
    {
        // The line is start + t·(dx, dy) for t in [0, 1]; edge crossings split it into pieces.
        double dx = end.X - start.X; double dy = end.Y - start.Y;
        var values = new List<double> { 0, 1 };
        foreach (var ring in rings)
            for (int i = 0; i < ring.Length; i++)
            {
                var p1 = ring[i]; var p2 = ring[(i + 1) % ring.Length];
                double ex = p2.X - p1.X, ey = p2.Y - p1.Y, den = dx * ey - dy * ex;
                if (Math.Abs(den) < 1e-12) continue;
                double t = ((p1.X - start.X) * ey - (p1.Y - start.Y) * ex) / den;
                double u = ((p1.X - start.X) * dy - (p1.Y - start.Y) * dx) / den;
                // Only interior t values are added since 0 and 1 are present; the tolerance on u
                // keeps crossings at vertices, and a duplicated t only yields a zero-length piece
                // that is dropped below.
                if (t > 0 && t < 1 && u >= -1e-9 && u <= 1 + 1e-9) values.Add(t);
            }
        values.Sort();
        var result = new List<MeshWire>();
        for (int i = 0; i < values.Count - 1; i++)
        {
            var mid = Interpolate((values[i] + values[i + 1]) / 2);
            bool inside = false;
            foreach (var ring in rings)
                for (int j = 0; j < ring.Length; j++)
                {
                    var a = ring[j]; var b = ring[(j + 1) % ring.Length];
                    // Even-odd ray test of the midpoint across all rings, so areas inside an inner
                    // ring count as outside; the division runs only when the edge straddles mid.Y,
                    // so b.Y - a.Y is nonzero.
                    if ((a.Y > mid.Y) != (b.Y > mid.Y) && mid.X < (b.X - a.X) * (mid.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
                }
            if (inside && Interpolate(values[i]).DistanceTo(Interpolate(values[i + 1])) > .001)
                result.Add(new MeshWire(Interpolate(values[i]), Interpolate(values[i + 1])));
        }
        return result;
        Point2 Interpolate(double t) => new(start.X + t * dx, start.Y + t * dy);
    }
}
