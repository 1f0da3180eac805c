/*
 * Lays out a row of identical bar shapes across an inset slab boundary. A frame is built from the
 * template's longest straight body segment, the boundary is rotated into it, and each station of
 * the distribution becomes a scanline across the bar direction. Each pair of crossings on a
 * scanline gives one bar: its body is stretched between the crossings and the segments on either
 * side are translated along with it. Refit resizes the distribution to span the boundary in that
 * frame, and Plan builds the members, validating them unless the unchecked entry point is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Continuous aligned U/L/W stirrups around permitted unequal contours.</summary>
public static class SlabContourSeries
{
    /// <summary>Resize the source distribution so that it spans the contour across the bar direction, keeping the hook offsets.</summary>
    public static SlabRebarDocument Refit(SlabRebarDocument model)
    {
        SlabBarSourcePlacement p = model.SourcePlacement;
        Basis b = BasisOf(p.Template);
        // With a vertical bend plane the bar has no width across the bar direction in plan, so the
        // across margins are dropped.
        if (p.VerticalBendPlane) b = b with { Bottom = 0, Top = 0 };
        Point2[] points = Regions(model).SelectMany(r => r).Select(p => Rotate(p, b)).ToArray();
        // Bottom is at most zero and Top at least zero, so both ends move inward. This keeps the
        // bar's own across extent inside the region at the first and last stations.
        double back = points.Min(p => p.Y) - b.Bottom, fwd = points.Max(p => p.Y) - b.Top;
        double xMid = (points.Min(p => p.X) + points.Max(p => p.X)) / 2;
        if (fwd - back < 1) throw new ArgumentException(xa.akx.sD());
        // The new start and end lie on the frame's X midpoint, so the distribution line runs
        // straight across the bar direction.
        var layout = SlabBarSeries.Resize(p.Layout, Unrotate(xMid, back, b), Unrotate(xMid, fwd, b));
        // For modes other than the one tested, Count is reset to the number of stations the
        // resized layout actually yields.
        if (layout.Mode != xa.akx.fU()) layout = layout with { Count = layout.StationsMm().Count };
        return model with { SourcePlacement = p with { Layout = layout } };
    }
    public static SlabRebarLayout Plan(SlabRebarDocument model) => Plan(model, true);

    /// <summary>Plan the rows without the depth, clearance, stock-length and containment checks.</summary>
    internal static SlabRebarLayout PlanUnchecked(SlabRebarDocument model) => Plan(model, false);

    /// <summary>
    /// The validate flag gates the depth, clearance, stock-length and containment checks; the
    /// scanline and size guards always run.
    /// </summary>
    private static SlabRebarLayout Plan(SlabRebarDocument model, bool validate)
    {
        if (validate)
        {
            SlabBarPlanProjection.ValidateDepth(model);
            SlabBarClearance.ValidateSource(model);
        }
        SlabBarSourcePlacement p = model.SourcePlacement;
        Basis b = BasisOf(p.Template);
        if (p.VerticalBendPlane) b = b with { Bottom = 0, Top = 0 };
        var regions = Regions(model);
        var local = regions.Select(r => r.Select(p => Rotate(p, b)).ToArray()).ToArray();
        StirrupDistribution layout = p.Layout;
        IReadOnlyList<double> stations = layout.StationsMm();
        var members = new List<SlabRebarMember>();
        BarPathSegment body = p.Template.Segments[b.Index];
        // Rough work estimate (samples × stations × boundary vertices). Anything over 20 million
        // is rejected before the loop starts.
        if ((long)SlabBarSourcePlacement.Sample(p.Template, 0.05).Count * stations.Count * regions.Sum(r => r.Length) > 20_000_000) throw new ArgumentException(xa.akx.sd());
        for (int si = 0; si < stations.Count; si++)
        {
            double t = stations[si] / layout.LengthMm;
            // The station is interpolated along the layout line, and only its across coordinate in
            // the bar frame is kept as the scanline height.
            double y = Rotate(new(layout.StartMm.X + (layout.EndMm.X - layout.StartMm.X) * t, layout.StartMm.Y + (layout.EndMm.Y - layout.StartMm.Y) * t), b).Y;
            var xs = new List<double>(); // scanline even-odd handles cutouts
            foreach (var r in local) for (int i = 0; i < r.Length; i++)
                {
                    var a = r[i]; var c = r[(i + 1) % r.Length];
                    // The half-open test counts a vertex lying exactly on the scanline once, not
                    // twice, and skips horizontal edges, so the division never sees c.Y == a.Y.
                    if ((a.Y <= y && c.Y > y) || (c.Y <= y && a.Y > y)) xs.Add(a.X + (y - a.Y) * (c.X - a.X) / (c.Y - a.Y));
                }
            xs.Sort();
            // An odd number of crossings means the inside and outside spans cannot be paired, so
            // the station is rejected.
            if (xs.Count % 2 != 0) throw new ArgumentException(xa.akx.sE());
            for (int pair = 0; pair < xs.Count / 2; pair++)
            {
                // Back and Forward leave room for the segments before and after the body. For
                // example, a hook that reaches 40 mm behind the body start moves lx inward by 40.
                double lx = xs[2 * pair] + b.Back, rx = xs[2 * pair + 1] - b.Forward;
                if (rx - lx < 1) continue;
                var start = Unrotate(lx, y, b); var end = Unrotate(rx, y, b);
                // Segments before the body are shifted by the move of the body start, and segments
                // after it by the move of the body end, so hook shapes keep their offsets.
                var results = p.Template.Segments.Take(b.Index).Select(s => Move(s, body.StartMm, start))
                    .Concat([body with { StartMm = start, EndMm = end }]).Concat(p.Template.Segments.Skip(b.Index + 1).Select(s => Move(s, body.EndMm, end))).ToArray();
                results = SlabBarRepresentative.ShiftBaseSegment(results, b.Index, p.StartTrimMm, p.EndTrimMm);
                double measuredLength = BarPathMeasurements.CenterlineLengthMm(p.Template with { Segments = results });
                // The bar length may not exceed the smaller of the document limit and the
                // regulation stock length, with 0.01 mm of slack.
                if (validate && measuredLength > Math.Min(model.MaximumStockLengthMm, RegulationRules.Current.StockLengthMm(p.Template.SteelGrade, p.Template.DiameterMm)) + 0.01) throw new ArgumentException(xa.akx.se());
                var pts = SlabBarPlanProjection.Points(p, results);
                if ((long)pts.Count * regions.Sum(r => r.Length) > 20_000_000) throw new ArgumentException(xa.akx.sF());
                for (int segment = 1; validate && segment < pts.Count; segment++) if (!SlabBarSourcePlacement.InsideSegment(pts[segment - 1], pts[segment], regions)) throw new ArgumentException($"{xa.akx.sf()}{si + 1}{xa.akx.sG()}");
                // The member name combines direction, station index and pair index, so several
                // bars on one station stay distinct.
                members.Add(new($"{xa.akx.BN()}{p.Direction}{xa.akx.cL()}{si}{xa.akx.cL()}{pair}", p.Direction, si, results.First().StartMm, results.Last().EndMm, p.Template.DiameterMm, model.LevelMm(p.Direction)) { SourceSegments = results, SourceLengthMm = measuredLength, SourceMark = p.Template.Mark });
                if (members.Count > 5000) throw new ArgumentException(xa.akx.sg());
            }
        }
        if (members.Count == 0) throw new ArgumentException(xa.akx.sH());
        // The spacing reported is the largest gap between stations. A layout with only one station
        // has no gaps, and the spacing is then 0.
        double pitch = stations.Zip(stations.Skip(1), (a, c) => c - a).DefaultIfEmpty().Max();
        // The pitch goes to the spacing slot that matches the direction. Any other direction value
        // reports 0 in both slots.
        return new(members, p.Direction == 1 ? pitch : 0, p.Direction == 2 ? pitch : 0);
    }

    /// <summary>
    /// The inset covers cover plus half the bar diameter plus tolerance, and adds 0.05 mm when any
    /// template segment has the tested kind.
    /// </summary>
    private static Geometry.Point2[][] Regions(SlabRebarDocument model) => MeshAreaPlanner.InsetRegion(model.Boundary, model.CoverMm + model.SourcePlacement.Template.DiameterMm / 2 + model.ContourToleranceMm + (model.SourcePlacement.Template.Segments.Any(s => s.Kind == xa.akx.BR()) ? .05 : 0));

    private sealed record Basis(int Index, Geometry.Point2 U, Geometry.Point2 V, double Back, double Forward, double Bottom, double Top);
    private static Basis BasisOf(BarCurveDocument bar)
    {
        IReadOnlyList<BarPathSegment> body = BarEndHookEditor.Read(bar).Body;
        // The longest qualifying body segment defines the frame. If there is none, the template
        // cannot be distributed.
        BarPathSegment line = body.Where(s => s.Kind == xa.akx.BQ()).OrderByDescending(s => s.StartMm.DistanceTo(s.EndMm)).FirstOrDefault() ?? throw new ArgumentException(xa.akx.sc());
        int index = bar.Segments.ToList().IndexOf(line);
        double length = line.StartMm.DistanceTo(line.EndMm);
        var u = new Geometry.Point2((line.EndMm.X - line.StartMm.X) / length, (line.EndMm.Y - line.StartMm.Y) / length);
        // V is U turned a quarter turn counter-clockwise, which gives a right-handed orthonormal
        // frame.
        var v = new Geometry.Point2(-u.Y, u.X);
        IReadOnlyList<Geometry.Point2> Sample(BarPathSegment[] path, Geometry.Point2 fallback) =>
            path.Length != 0 ? SlabBarSourcePlacement.Sample(bar with { Segments = path }, 0.05) : [fallback];
        double Along(Geometry.Point2 p, Geometry.Point2 pivot) => (p.X - pivot.X) * u.X + (p.Y - pivot.Y) * u.Y;
        double Across(Geometry.Point2 p) => (p.X - line.StartMm.X) * v.X + (p.Y - line.StartMm.Y) * v.Y;
        var before = bar.Segments.Take(index).ToArray(); var after = bar.Segments.Skip(index + 1).ToArray();
        // When a side has no segments, the body endpoint stands in as its only sample, so that
        // side's extent becomes zero.
        var bThick = Sample(before, line.StartMm); var aThick = Sample(after, line.EndMm);
        var all = bThick.Concat(aThick).ToArray();
        double outside = bar.Segments.Any(s => s.Kind == xa.akx.BR()) ? 0.051 : 0.001;
        // Back and Forward are clamped at zero. Bottom and Top always include the body line (0)
        // and are widened by the outside margin.
        return new(index, u, v, Math.Max(0, -bThick.Min(p => Along(p, line.StartMm))), Math.Max(0, aThick.Max(p => Along(p, line.EndMm))),
            Math.Min(0, all.Min(p => Across(p))) - outside, Math.Max(0, all.Max(p => Across(p))) + outside);
    }
    /// <summary>
    /// These are dot products with U and V. Unrotate is their inverse because the frame is
    /// orthonormal. With U=(0,1) and V=(-1,0), the point (10,20) maps to (20,-10) and back.
    /// </summary>
    private static Geometry.Point2 Rotate(Geometry.Point2 p, Basis b) => new(p.X * b.U.X + p.Y * b.U.Y, p.X * b.V.X + p.Y * b.V.Y);
    private static Geometry.Point2 Unrotate(double x, double y, Basis b) => new(x * b.U.X + y * b.V.X, x * b.U.Y + y * b.V.Y);

    /// <summary>
    /// This is a pure translation by to − from, applied to the start, the end and, when present,
    /// the arc centre.
    /// </summary>
    internal static BarPathSegment Move(BarPathSegment s, Geometry.Point2 from, Geometry.Point2 to)
    {
        Geometry.Point2 Mv(Geometry.Point2 p) => new(p.X - from.X + to.X, p.Y - from.Y + to.Y);
        return s with
        {
            StartMm = Mv(s.StartMm),
            EndMm = Mv(s.EndMm),
            CenterMm = s.CenterMm is { } c ? Mv(c) : null
        };
    }
}
