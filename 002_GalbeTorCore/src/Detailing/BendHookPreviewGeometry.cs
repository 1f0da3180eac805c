/*
 * Builds preview polylines of bent bars in millimetres, traced along the bar centreline: a hook
 * with one straight leg, a U, a Z, and a straight bar with a hook at either end. Each bend is
 * drawn as 32 chords on a circle whose radius is the inner radius plus half the bar diameter, so
 * the points lie on the bar axis. CreateStraightWithEnds reuses Create for each end: it mirrors
 * the start profile and appends the finish profile after the straight. Shape translates a bar-end
 * treatment into the hook shape that Create accepts. Inputs that are non-finite or not positive
 * are rejected before any point is built.
 */
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Signed, editor-oriented 2D profile of a supported bend. The profile is
/// measured to the bar path.
/// </summary>
public static class BendHookPreviewGeometry
{
    /// <summary>
    /// Returns 35 points: the origin, the end of the leg along +X, 32 arc points and the tail end.
    /// The arc centre is (leg, r), so the bend turns toward +Y. A 90° hook ends pointing +Y, a 180°
    /// hook points −X, and a 135° hook points up and back.
    /// </summary>
    public static IReadOnlyList<Point2> Create(string shape, double legMm, double innerRadiusMm, double diameterMm, double? outgoingLegMm = null)
    {
        if (!double.IsFinite(legMm) || legMm <= 0) throw new ArgumentOutOfRangeException(nameof(legMm));
        if (!double.IsFinite(innerRadiusMm) || innerRadiusMm <= 0) throw new ArgumentOutOfRangeException(nameof(innerRadiusMm));
        if (!double.IsFinite(diameterMm) || diameterMm <= 0) throw new ArgumentOutOfRangeException(nameof(diameterMm));
        if (outgoingLegMm is not null && (!double.IsFinite(outgoingLegMm.Value) || outgoingLegMm.Value <= 0))
            throw new ArgumentOutOfRangeException(nameof(outgoingLegMm));
        // Centreline radius. Example: an inner radius of 24 and a diameter of 12 give r = 30.
        var r = innerRadiusMm + diameterMm / 2;
        var points = new List<Point2> { new(0, 0), new(legMm, 0) };
        // Any shape other than the three standard constants throws here, after the argument
        // checks.
        var sweep = shape == BendHookShapes.Standard90 ? Math.PI / 2 : shape == BendHookShapes.Standard135 ? Math.PI * 3 / 4 : shape == BendHookShapes.Standard180 ? Math.PI : throw new ArgumentException("Unsupported shape.", nameof(shape));
        const int segments = 32;
        for (var i = 1; i <= segments; i++)
        {
            var a = sweep * i / segments;
            // At angle a the point is (leg + r sin a, r − r cos a). With r = 30, a 90° sweep ends
            // at (leg + 30, 30) and a 180° sweep ends at (leg, 60).
            points.Add(new(legMm + r * Math.Sin(a), r - r * Math.Cos(a)));
        }
        var end = points[^1];
        // Without an explicit tail, the tail is the larger of 4 diameters and r, capped at 60% of
        // the leg. Example: leg 200, diameter 12 and r 30 give min(120, max(48, 30)) = 48.
        var extension = outgoingLegMm ?? Math.Min(legMm * 0.6, Math.Max(4 * diameterMm, r));
        // The tail leaves the last arc point along angle sweep, which is the bar's tangent there.
        points.Add(new(end.X + extension * Math.Cos(sweep), end.Y + extension * Math.Sin(sweep)));
        return points;
    }

    /// <summary>
    /// The legs run up +Y from (0,0) and down to (width, 0), so width is measured between leg
    /// centrelines. The result has 68 points: two leg points, two quarter arcs of 32 points, the
    /// end of the top straight and the final foot.
    /// </summary>
    public static IReadOnlyList<Point2> CreateU(double legMm, double overallWidthMm, double innerRadiusMm, double diameterMm)
    {
        if (!double.IsFinite(legMm) || legMm <= 0) throw new ArgumentOutOfRangeException(nameof(legMm));
        if (!double.IsFinite(overallWidthMm) || overallWidthMm <= 0) throw new ArgumentOutOfRangeException(nameof(overallWidthMm));
        if (!double.IsFinite(innerRadiusMm) || innerRadiusMm <= 0) throw new ArgumentOutOfRangeException(nameof(innerRadiusMm));
        if (!double.IsFinite(diameterMm) || diameterMm <= 0) throw new ArgumentOutOfRangeException(nameof(diameterMm));
        var r = innerRadiusMm + diameterMm / 2;
        // The two quarter bends use up 2r of the width. With r = 30, the width must exceed 60 so
        // that a straight top bar remains.
        if (overallWidthMm <= 2 * r) throw new ArgumentException("The overall width leaves no straight through bar.", nameof(overallWidthMm));
        var points = new List<Point2>(69) { new(0, 0), new(0, legMm) };
        const int segments = 32;
        for (var i = 1; i <= segments; i++)
        {
            // The angle runs from π to π/2 around the centre (r, leg), turning from vertical to
            // horizontal and ending at (r, leg + r).
            var a = Math.PI - (Math.PI / 2) * i / segments;
            points.Add(new(r + r * Math.Cos(a), legMm + r * Math.Sin(a)));
        }
        points.Add(new(overallWidthMm - r, legMm + r));
        for (var i = 1; i <= segments; i++)
        {
            // The second quarter runs from π/2 to 0 around (width − r, leg) and ends at (width,
            // leg), directly above the foot.
            var a = (Math.PI / 2) - (Math.PI / 2) * i / segments;
            points.Add(new(overallWidthMm - r + r * Math.Cos(a), legMm + r * Math.Sin(a)));
        }
        points.Add(new(overallWidthMm, 0));
        return points;
    }

    /// <summary>
    /// Draws a first leg along +X, a quarter bend up, a vertical rise, a reverse quarter bend, and
    /// a last leg along +X at height offset. The last leg starts at x = first + 2r.
    /// </summary>
    public static IReadOnlyList<Point2> CreateZ(double firstLegMm, double offsetMm, double lastLegMm, double innerRadiusMm, double diameterMm)
    {
        if (!double.IsFinite(firstLegMm) || firstLegMm <= 0) throw new ArgumentOutOfRangeException(nameof(firstLegMm));
        if (!double.IsFinite(offsetMm) || offsetMm <= 0) throw new ArgumentOutOfRangeException(nameof(offsetMm));
        if (!double.IsFinite(lastLegMm) || lastLegMm <= 0) throw new ArgumentOutOfRangeException(nameof(lastLegMm));
        if (!double.IsFinite(innerRadiusMm) || innerRadiusMm <= 0) throw new ArgumentOutOfRangeException(nameof(innerRadiusMm));
        if (!double.IsFinite(diameterMm) || diameterMm <= 0) throw new ArgumentOutOfRangeException(nameof(diameterMm));
        var r = innerRadiusMm + diameterMm / 2;
        // The rise must exceed both bend radii together; with r = 30, an offset of 60 or less
        // throws.
        if (offsetMm <= 2 * r) throw new ArgumentException("The rise leaves no straight through bar.", nameof(offsetMm));
        var points = new List<Point2>(69) { new(0, 0), new(firstLegMm, 0) };
        const int segments = 32;
        for (var i = 1; i <= segments; i++)
        {
            var a = (Math.PI / 2) * i / segments;
            points.Add(new(firstLegMm + r * Math.Sin(a), r - r * Math.Cos(a)));
        }
        // This is the top of the vertical run, where the second bend starts. That bend's centre is
        // (first + 2r, offset − r).
        points.Add(new(firstLegMm + r, offsetMm - r));
        for (var i = 1; i <= segments; i++)
        {
            var a = Math.PI - (Math.PI / 2) * i / segments;
            points.Add(new(firstLegMm + 2 * r + r * Math.Cos(a), offsetMm - r + r * Math.Sin(a)));
        }
        points.Add(new(firstLegMm + 2 * r + lastLegMm, offsetMm));
        return points;
    }

    /// <summary>
    /// Both ends use the same tail length. When none is given, each end uses Create's default,
    /// computed with the bar length as the leg.
    /// </summary>
    public static IReadOnlyList<Point2> CreateStraightWithEnds(double lengthMm, double innerRadiusMm, double diameterMm,
        string startTreatment, string finishTreatment, double? tailLengthMm = null)
    {
        if (!double.IsFinite(lengthMm) || lengthMm <= 0) throw new ArgumentOutOfRangeException(nameof(lengthMm));
        if (!double.IsFinite(innerRadiusMm) || innerRadiusMm <= 0) throw new ArgumentOutOfRangeException(nameof(innerRadiusMm));
        if (!double.IsFinite(diameterMm) || diameterMm <= 0) throw new ArgumentOutOfRangeException(nameof(diameterMm));
        if (tailLengthMm is not null && (!double.IsFinite(tailLengthMm.Value) || tailLengthMm <= 0))
            throw new ArgumentOutOfRangeException(nameof(tailLengthMm));
        var points = new List<Point2>();
        // A plain start adds only the origin. Any other treatment that Shape does not recognise
        // throws.
        if (startTreatment == BarEndTreatment.Bar) points.Add(new(0, 0));
        else
        {
            // The start profile is built as a finish hook with leg lengthMm and mirrored by x →
            // length − x. It is then walked backwards from the tail down to index 1, which maps
            // (length, 0) to (0, 0). The hook therefore lies left of the origin and bends toward
            // +Y, like the finish hook.
            var startProfile = Create(Shape(startTreatment), lengthMm, innerRadiusMm, diameterMm, tailLengthMm);
            for (var i = startProfile.Count - 1; i >= 1; i--)
                points.Add(new(lengthMm - startProfile[i].X, startProfile[i].Y));
        }
        points.Add(new(lengthMm, 0));
        if (finishTreatment != BarEndTreatment.Bar)
        {
            var finishProfile = Create(Shape(finishTreatment), lengthMm, innerRadiusMm, diameterMm, tailLengthMm);
            // Indices 0 and 1 are the origin and (length, 0), which are already present, so
            // copying starts at the first arc point.
            for (var i = 2; i < finishProfile.Count; i++) points.Add(finishProfile[i]);
        }
        return points;
    }

    /// <summary>
    /// Maps each of the three standard bar-end treatments to its matching hook shape. Bar and
    /// unknown values throw.
    /// </summary>
    internal static string Shape(string treatment) => treatment switch
    {
        BarEndTreatment.Standard90 => BendHookShapes.Standard90,
        BarEndTreatment.Standard135 => BendHookShapes.Standard135,
        BarEndTreatment.Standard180 => BendHookShapes.Standard180,
        _ => throw new ArgumentException("Unknown bar-end treatment.", nameof(treatment))
    };
}
