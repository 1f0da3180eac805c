using System;
using System.Collections.Generic;
using System.Linq;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public static class BarHookPolylineFactory
{
    /// <summary>Creates an editable polyline from a standard rebar finish hook (90°, 135° or 180°).</summary>
    public static BarCurveDocument CreateFinishHook(
        string mark,
        double diameterMm,
        string steelGrade,
        int quantity,
        double straightLengthMm,
        double insideRadiusMm,
        double tailLengthMm,
        int hookDegrees)
    {
        if (hookDegrees is not (90 or 135 or 180))
            throw new ArgumentOutOfRangeException("Supported rebar hooks: 90°, 135° or 180°.");
        if (!double.IsFinite(straightLengthMm) || straightLengthMm <= 0 || !double.IsFinite(tailLengthMm) || tailLengthMm <= 0)
            throw new ArgumentOutOfRangeException("Leg geometry must use finite positive millimetre lengths.");
        if (!Ec2BendDetailingRules2004.MeetsRecommendedMandrel(diameterMm, insideRadiusMm))
            throw new ArgumentException("The finish hook is incompatible with the minimum EC2-2004 mandrel requirement for its diameter.", nameof(insideRadiusMm));

        // The arc is traced through the bar's centreline, so half the diameter is added to the
        // inside (mandrel) radius; e.g. a 16 mm bar on a 32 mm inside radius bends at 40 mm.
        var insideRadius = insideRadiusMm + diameterMm / 2;
        var hookRadians = hookDegrees * Math.PI / 180;
        var start = new Point2(0, 0);
        var bendStart = new Point2(straightLengthMm, 0);
        var arcCenter = new Point2(straightLengthMm, insideRadius);
        // The bend starts tangent to the +X leg and turns counter-clockwise about a centre above
        // it; at 90° the arc ends at (straight + r, r) and at 180° at (straight, 2r).
        var arcEnd = new Point2(
            straightLengthMm + insideRadius * Math.Sin(hookRadians),
            insideRadius - insideRadius * Math.Cos(hookRadians));
        // The tail leaves the arc along its tangent, which points at hookDegrees from +X, so a
        // 180° tail runs back toward -X at height 2r.
        var end = new Point2(
            arcEnd.X + tailLengthMm * Math.Cos(hookRadians),
            arcEnd.Y + tailLengthMm * Math.Sin(hookRadians));
        var document = new BarCurveDocument
        {
            SchemaVersion = 2,
            EntityId = Guid.NewGuid().ToString("N"),
            Mark = mark,
            DiameterMm = diameterMm,
            SteelGrade = steelGrade,
            Quantity = quantity,
            Segments =
            [
                new BarPathSegment { Kind = "line", StartMm = start, EndMm = bendStart },
                new BarPathSegment
                {
                    Kind = "arc",
                    StartMm = bendStart,
                    EndMm = arcEnd,
                    CenterMm = arcCenter,
                    CounterClockwise = true
                },
                new BarPathSegment { Kind = "line", StartMm = arcEnd, EndMm = end }
            ]
        };
        // Validation runs before the document is returned, so a caller never receives an
        // inconsistent hook.
        document.Validate();
        return document;
    }

    /// <summary>
    /// Appends a 90°, 135° or 180° finish hook to the free end of an existing polyline. The original
    /// path is retained intact and the direction of the last section is used as the hook leg direction.
    /// Supply at least two vertices; multiple vertices are included as editable straight sections.
    /// Enable <paramref name="mirrored"/> to open the hook on the opposite side of the bar.
    /// </summary>
    public static IReadOnlyList<BarPathSegment> AppendFinishHook(
        IReadOnlyList<Point2> points,
        double diameterMm,
        double insideRadiusMm,
        double tailLengthMm,
        int hookDegrees,
        bool mirrored = false)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Called only for its checks on the points; the length it returns is discarded.
        BarPathMeasurements.PolylineLengthMm(points);
        if (hookDegrees is not (90 or 135 or 180))
            throw new ArgumentOutOfRangeException("Supported rebar hooks: 90°, 135° or 180°.");
        if (!double.IsFinite(tailLengthMm) || tailLengthMm <= 0)
            throw new ArgumentOutOfRangeException("Hook leg length must be finite and positive.");
        if (!Ec2BendDetailingRules2004.MeetsRecommendedMandrel(diameterMm, insideRadiusMm))
            throw new ArgumentException("The finish hook is incompatible with the minimum EC2-2004 mandrel requirement for its diameter.");
        // Points.Count - 1 body lines plus the arc and tail lines must stay within the 10000
        // segment limit, so 9998 points is the most allowed.
        if (points.Count > 9998)
            throw new ArgumentException("A finish hook would exceed the editable bar polyline segment limit.");

        var result = new List<BarPathSegment>(points.Count + 1);
        for (var index = 1; index < points.Count; index++)
            result.Add(new BarPathSegment { Kind = "line", StartMm = points[index - 1], EndMm = points[index] });

        // The hook is built from the last two vertices, so the final section must have non-zero
        // length for the heading to be meaningful.
        var pivot = points[^1];
        var incoming = points[^2];
        var inboundHeading = Math.Atan2(pivot.Y - incoming.Y, pivot.X - incoming.X);
        // The arc center lies perpendicular to the bar's own line at its free end.
        // `mirrored` opens the hook on the opposite side of the bar.
        var legNormal = mirrored ? -1 : 1;
        var hookRadians = hookDegrees * Math.PI / 180;
        var insideRadius = insideRadiusMm + diameterMm / 2;
        // Maps bar-local coordinates (along the last section, across to its left) into drawing
        // space by rotating through the inbound heading and translating to the pivot.
        Point2 Local(double alongMm, double acrossMm)
            => new(pivot.X + alongMm * Math.Cos(inboundHeading) - acrossMm * Math.Sin(inboundHeading),
                pivot.Y + alongMm * Math.Sin(inboundHeading) + acrossMm * Math.Cos(inboundHeading));
        // Opening the hook on the opposite side also reverses the arc's sweep direction.
        var arcCenter = Local(0, legNormal * insideRadius);
        // Same construction as CreateFinishHook in local axes, with the across offset flipped when
        // mirrored.
        var arcEnd = Local(
            insideRadius * Math.Sin(hookRadians),
            legNormal * insideRadius * (1 - Math.Cos(hookRadians)));
        var end = Local(
            insideRadius * Math.Sin(hookRadians) + tailLengthMm * Math.Cos(hookRadians),
            legNormal * (insideRadius * (1 - Math.Cos(hookRadians)) +
                tailLengthMm * Math.Sin(hookRadians)));
        result.Add(new BarPathSegment
        {
            Kind = "arc",
            StartMm = pivot,
            EndMm = arcEnd,
            CenterMm = arcCenter,
            CounterClockwise = !mirrored
        });
        // The body lines come first and the hook arc and tail last, so callers can skip Count - 1
        // items to get only the hook.
        result.Add(new BarPathSegment { Kind = "line", StartMm = arcEnd, EndMm = end });
        return result;
    }

    /// <summary>
    /// Appends hooks independently at both ends of a polyline. The original path order is retained.
    /// Each end may have its own bend angle and tail length; tail lengths default to
    /// <paramref name="tailLengthMm"/> for both ends when not supplied. A bend angle of 0 leaves that end unhooked.
    /// Enable <paramref name="mirrorStart"/> or <paramref name="mirrorFinish"/> to open the respective hook
    /// on the opposite side — see <see cref="AppendFinishHook"/>.
    /// </summary>
    public static IReadOnlyList<BarPathSegment> WithEndHooks(
        IReadOnlyList<Point2> points,
        double diameterMm,
        double insideRadiusMm,
        double tailLengthMm,
        int startHookDegrees,
        int finishHookDegrees,
        double? startTailLengthMm = null,
        double? finishTailLengthMm = null,
        bool mirrorStart = false,
        bool mirrorFinish = false)
    {
        ArgumentNullException.ThrowIfNull(points);
        BarPathMeasurements.PolylineLengthMm(points);
        if (startHookDegrees is not (0 or 90 or 135 or 180) || finishHookDegrees is not (0 or 90 or 135 or 180))
            throw new ArgumentOutOfRangeException("Hook degrees must be 0, 90, 135 or 180.");

        // Each hook adds exactly two segments, an arc and a tail line; an angle of 0 adds none.
        var hookCount = (startHookDegrees == 0 ? 0 : 2) + (finishHookDegrees == 0 ? 0 : 2);
        if (points.Count - 1 + hookCount > 10000)
            throw new ArgumentException("Both hooks would exceed the editable bar polyline segment limit.");
        var effectiveStartTail = startTailLengthMm ?? tailLengthMm;
        var effectiveFinishTail = finishTailLengthMm ?? tailLengthMm;
        // When either end is hooked, both effective tails and the mandrel are checked, even the
        // tail for an unhooked end.
        if (hookCount > 0 && (!double.IsFinite(effectiveStartTail) || effectiveStartTail <= 0 ||
            !double.IsFinite(effectiveFinishTail) || effectiveFinishTail <= 0 ||
            !Ec2BendDetailingRules2004.MeetsRecommendedMandrel(diameterMm, insideRadiusMm)))
            throw new ArgumentException("Both hooks must use one positive tail length and a mandrel diameter compatible with the rebar diameter.");

        var result = new List<BarPathSegment>(points.Count - 1 + hookCount);
        if (startHookDegrees != 0)
        {
            // The start hook is built as a finish hook on the reversed polyline, then flipped back
            // so the path still runs from points[0].
            var reversed = points.Reverse().ToArray();
            var reverseStart = AppendFinishHook(reversed, diameterMm, insideRadiusMm, effectiveStartTail, startHookDegrees, mirrorStart);
            // Skipping the reversed body leaves only the arc and tail; reversing their order and
            // endpoints makes the tail lead into points[0].
            foreach (var segment in reverseStart.Skip(reversed.Length - 1).Reverse())
                result.Add(segment with
                {
                    StartMm = segment.EndMm,
                    EndMm = segment.StartMm,
                    // A counter-clockwise rotation viewed in the reversed direction is clockwise.
                    CounterClockwise = segment.Kind == "arc" ? !segment.CounterClockwise : segment.CounterClockwise
                });
        }
        for (var index = 1; index < points.Count; index++)
            result.Add(new BarPathSegment { Kind = "line", StartMm = points[index - 1], EndMm = points[index] });
        if (finishHookDegrees != 0)
        {
            var complete = AppendFinishHook(
                points, diameterMm, insideRadiusMm, effectiveFinishTail, finishHookDegrees, mirrorFinish);
            // Only the arc and tail are taken, since the body lines were already added above.
            result.AddRange(complete.Skip(points.Count - 1));
        }

        return result;
    }
}
