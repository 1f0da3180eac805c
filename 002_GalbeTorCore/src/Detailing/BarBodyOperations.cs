/*
 * Edits the centreline of reinforcing bars kept as a BarCurveDocument, a list of line and arc
 * segments in millimetres. BarBodyOperations accepts only primary bars: it reads the hook-free
 * body through BarEndHookEditor, measures stations along it, and extends, retracts, continues or
 * splits it. It then rebuilds the hooked segments and validates the result.
 * BarCurveDocumentFactory builds L, U and Z shapes from dimensions. BarCurveNativeEditReconciler
 * maps bulge polyline vertices from the host CAD back onto a document, first as a pure move and
 * otherwise by rebuilding the path, and BarCurvePreviewSampler turns a document into points for
 * drawing.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Pure domain rules for reselecting an end, retracting or extending, splitting and
/// picking split points.</summary>
public static class BarBodyOperations
{
    /// <summary>
    /// Smallest length in millimetres accepted for a segment, for a change of length, and for a
    /// split station's distance from either end of the body.
    /// </summary>
    private const double Minimum = 0.001;

    /// <summary>
    /// Rejects any bar that is not primary or that carries a stirrup shape, then returns the hook
    /// editor's split of the document into body segments and hook settings; every public operation
    /// here starts with this call.
    /// </summary>
    private static BarHookEditPath PrimaryBody(BarCurveDocument document)
    {
        if (document.ReinforcementRole != BarReinforcementRoles.Primary || document.StirrupShape is not null)
            throw new ArgumentException(BarEditingText.OperationPrimaryOnly);
        return BarEndHookEditor.Read(document);
    }

    /// <summary>
    /// A line's length is its chord; an arc's length is its radius times its swept angle, so radius
    /// 50 sweeping a quarter turn gives 50 × π/2 ≈ 78.54.
    /// </summary>
    public static double SegmentLength(BarPathSegment segment) =>
        segment.Kind == BarSegmentKinds.Line
            ? segment.StartMm.DistanceTo(segment.EndMm)
            : segment.CenterMm!.Value.DistanceTo(segment.StartMm) * SweepMagnitude(segment);

    /// <summary>
    /// Maps any angle into [0, 2π); the second modulo handles negative input, so -π/2 becomes 3π/2.
    /// </summary>
    private static double NormalizeAngle(double value) => (value % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);

    /// <summary>
    /// Angle travelled from start to end in the arc's own turning direction, always in [0, 2π); an
    /// arc whose ends coincide measures 0.
    /// </summary>
    private static double SweepMagnitude(BarPathSegment segment)
    {
        Point2 c = segment.CenterMm!.Value;
        double start = Math.Atan2(segment.StartMm.Y - c.Y, segment.StartMm.X - c.X);
        double end = Math.Atan2(segment.EndMm.Y - c.Y, segment.EndMm.X - c.X);
        // For a clockwise arc, start minus end is the amount turned, which keeps the value
        // positive once normalised.
        return NormalizeAngle(segment.CounterClockwise ? end - start : start - end);
    }

    /// <summary>
    /// Clamps below zero to the start and past the length to the exact stored end, so callers get
    /// the segment's own end points at the limits.
    /// </summary>
    private static Point2 PointAtDistance(BarPathSegment segment, double distance)
    {
        double length = SegmentLength(segment);
        if (distance <= 0d) return segment.StartMm;
        if (distance >= length) return segment.EndMm;
        double t = distance / length;
        if (segment.Kind == BarSegmentKinds.Line)
            return new Point2(segment.StartMm.X + (segment.EndMm.X - segment.StartMm.X) * t,
                              segment.StartMm.Y + (segment.EndMm.Y - segment.StartMm.Y) * t);
        Point2 c = segment.CenterMm!.Value;
        double radius = c.DistanceTo(segment.StartMm);
        double start = Math.Atan2(segment.StartMm.Y - c.Y, segment.StartMm.X - c.X);
        // Turns from the start angle by the same fraction of the sweep as the fraction of the
        // length, in the arc's direction.
        double angle = start + (segment.CounterClockwise ? 1 : -1) * SweepMagnitude(segment) * t;
        return new Point2(c.X + radius * Math.Cos(angle), c.Y + radius * Math.Sin(angle));
    }

    /// <summary>
    /// Swaps the ends and, for arcs only, flips the turning direction so the same curve is traced
    /// backwards; the centre is unchanged.
    /// </summary>
    private static BarPathSegment Reverse(BarPathSegment segment) => segment with
    {
        StartMm = segment.EndMm,
        EndMm = segment.StartMm,
        CounterClockwise = segment.Kind == BarSegmentKinds.Arc ? !segment.CounterClockwise : segment.CounterClockwise
    };

    /// <summary>
    /// True when the pick's nearest station lies in the first half of the body: a pick at 1200 on a
    /// 3000 mm body selects the start, and exactly the middle also counts as the start.
    /// </summary>
    public static bool SelectStart(BarCurveDocument model, Point2 pick) =>
        ClosestBodyStation(model, pick) <= PrimaryBody(model).Body.Sum(SegmentLength) / 2d;

    /// <summary>
    /// Adds segments beyond one end; the continuation must begin within 1e-5 mm of that end and run
    /// outward, and each piece must validate and be at least Minimum long.
    /// </summary>
    public static BarCurveDocument Continue(BarCurveDocument model,
        bool start, IReadOnlyList<BarPathSegment> continuation)
    {
        BarHookEditPath body = PrimaryBody(model);
        ArgumentNullException.ThrowIfNull(continuation, nameof(continuation));
        if (continuation.Count == 0) throw new ArgumentException(BarEditingText.ContinuationMissing);
        Point2 joint = start ? body.Body[0].StartMm : body.Body[^1].EndMm;
        if (joint.DistanceTo(continuation[0].StartMm) > 1e-5)
            throw new ArgumentException(BarEditingText.ContinuationDiscontinuous);
        foreach (BarPathSegment segment in continuation)
        {
            segment.Validate();
            if (SegmentLength(segment) < Minimum) throw new ArgumentException(BarEditingText.ContinuationZeroLength);
        }
        // At the start the continuation is reversed in order and direction so it runs into the
        // first body segment and the whole path keeps one direction; at the finish it is appended
        // as given.
        BarPathSegment[] merged = start
            ? continuation.Reverse().Select(Reverse).Concat(body.Body).ToArray()
            : body.Body.Concat(continuation).ToArray();
        // Hooks are rebuilt on the new body with the original angles and mirror flags.
        return PrimaryBody(model, merged, body.StartDegrees, body.FinishDegrees, body.MirrorStart, body.MirrorFinish);
    }

    /// <summary>
    /// Returns one end point of the body and the unit tangent pointing out of the bar there, which
    /// Extend uses to aim a straight extension.
    /// </summary>
    public static (Point2 Start, Point2 Direction) End(BarCurveDocument model, bool start)
    {
        IReadOnlyList<BarPathSegment> body = PrimaryBody(model).Body;
        // Reversing the first segment makes its end the bar's start and its direction point
        // outward, so both ends share the code below.
        BarPathSegment a = start ? Reverse(body[0]) : body[^1];
        double dx, dy;
        if (a.Kind == BarSegmentKinds.Line)
        {
            dx = a.EndMm.X - a.StartMm.X;
            dy = a.EndMm.Y - a.StartMm.Y;
        }
        else
        {
            Point2 center = a.CenterMm!.Value;
            double sign = a.CounterClockwise ? 1 : -1;
            // The tangent at an arc end is the radius vector turned a quarter turn, anticlockwise
            // for CCW arcs; centre (0,0) and end (10,0) on a CCW arc give (0,10), normalised to
            // (0,1).
            dx = -(a.EndMm.Y - center.Y) * sign;
            dy = (a.EndMm.X - center.X) * sign;
        }

        double length = Math.Sqrt(dx * dx + dy * dy);
        return (a.EndMm, new Point2(dx / length, dy / length));
    }

    /// <summary>
    /// Negative changeMm retracts and positive extends; its magnitude must lie between Minimum and
    /// 10,000,000 mm.
    /// </summary>
    public static BarCurveDocument Extend(BarCurveDocument model, bool start, double changeMm)
    {
        BarHookEditPath body = PrimaryBody(model);
        if (!double.IsFinite(changeMm) || Math.Abs(changeMm) < Minimum || Math.Abs(changeMm) > 10_000_000)
            throw new ArgumentException(BarEditingText.ExtensionInvalid);
        // For the start the body is flipped so the end being changed is always the last list item;
        // the flip is undone before rebuilding.
        List<BarPathSegment> result = (start ? body.Body.Reverse().Select(Reverse) : body.Body).ToList();
        BarPathSegment last = result[^1];
        double length = SegmentLength(last);
        // A retraction may only shorten the last segment, never use it up: a 500 mm end segment
        // accepts -499.998 but not -500.
        if (changeMm < 0 && length + changeMm < Minimum) throw new ArgumentException(BarEditingText.RetractionTooLong);
        if (changeMm < 0)
        {
            // The end moves back along the segment itself, so an arc stays an arc with a shorter
            // sweep.
            result[^1] = last with { EndMm = PointAtDistance(last, length + changeMm) };
        }
        else
        {
            // The tangent is read from the unflipped model, and it matches the end of the flipped
            // list's last segment.
            var (joint, exit) = End(model, start);
            Point2 target = new(joint.X + exit.X * changeMm, joint.Y + exit.Y * changeMm);
            // A line end is pushed along its own direction, so the line just grows; an arc end
            // gets a new tangent straight line instead of a longer arc.
            if (last.Kind == BarSegmentKinds.Line) result[^1] = last with { EndMm = target };
            else result.Add(new() { Kind = BarSegmentKinds.Line, StartMm = last.EndMm, EndMm = target });
        }

        // Flipping back restores the original order and direction before hooks are rebuilt.
        BarPathSegment[] segments = start ? result.AsEnumerable().Reverse().Select(Reverse).ToArray() : result.ToArray();
        return PrimaryBody(model, segments, body.StartDegrees, body.FinishDegrees, body.MirrorStart, body.MirrorFinish);
    }

    /// <summary>Finds the station along the body of the position nearest the given point.</summary>
    public static double ClosestBodyStation(BarCurveDocument model, Point2 point)
    {
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) throw new ArgumentException(BarEditingText.PickPointInvalid);
        IReadOnlyList<BarPathSegment> body = PrimaryBody(model).Body;
        // start is the station where the current segment begins; station and best keep the nearest
        // match so far, so an empty body yields 0.
        double start = 0d, station = 0d, best = double.PositiveInfinity;
        foreach (BarPathSegment segment in body)
        {
            double length = SegmentLength(segment);
            double local;
            if (segment.Kind == BarSegmentKinds.Line)
            {
                double dx = segment.EndMm.X - segment.StartMm.X, dy = segment.EndMm.Y - segment.StartMm.Y;
                // The dot product with the segment vector, divided by its length, is the
                // projection's distance from the segment start, clamped onto the segment.
                local = Math.Clamp((((point.X - segment.StartMm.X) * dx) + ((point.Y - segment.StartMm.Y) * dy)) / length, 0d, length);
            }
            else
            {
                Point2 c = segment.CenterMm!.Value;
                double startA = Math.Atan2(segment.StartMm.Y - c.Y, segment.StartMm.X - c.X);
                double pickA = Math.Atan2(point.Y - c.Y, point.X - c.X);
                // Angle from the arc start round to the pick, measured in the arc's direction.
                double sweep = NormalizeAngle(segment.CounterClockwise ? pickA - startA : startA - pickA);
                // A pick within the swept range projects onto the arc at radius times that angle;
                // outside it, whichever arc end is nearer to the pick is used.
                local = sweep <= SweepMagnitude(segment)
                    ? sweep * c.DistanceTo(segment.StartMm)
                    : point.DistanceTo(segment.StartMm) <= point.DistanceTo(segment.EndMm) ? 0d : length;
            }

            double distance = point.DistanceTo(PointAtDistance(segment, local));
            // The strict comparison keeps the earlier segment on a tie, such as a pick exactly at
            // a shared joint.
            if (distance < best) { best = distance; station = start + local; }
            start += length;
        }

        return station;
    }

    /// <summary>
    /// Cuts the body into two bars at a station, optionally lapping by overlapMm centred on that
    /// station.
    /// </summary>
    public static BarSplitResult Split(BarCurveDocument model,
        double stationMm, double overlapMm, string firstMark, string secondMark)
    {
        BarHookEditPath body = PrimaryBody(model);
        // Stations run from 0 at the body start to total at its end; the split station must stay
        // at least Minimum from both.
        double total = body.Body.Sum(SegmentLength);
        if (!double.IsFinite(stationMm) || !double.IsFinite(overlapMm) || overlapMm < 0d
            || stationMm < Minimum || stationMm > total - Minimum)
            throw new ArgumentException(BarEditingText.SplitInvalid);
        // For a 5000 mm body, station 2000 and overlap 600, the first bar covers 0 to 2300 and the
        // second 1700 to 5000.
        double firstEnd = stationMm + overlapMm / 2d, secondStart = stationMm - overlapMm / 2d;
        if (secondStart < Minimum || firstEnd > total - Minimum) throw new ArgumentException(BarEditingText.SplitOutOfRange);
        // A non-zero lap must lie wholly inside one straight segment; a lap that reaches an arc or
        // crosses a joint is rejected.
        if (overlapMm > 0d)
        {
            double cursor = 0d;
            bool inside = false;
            foreach (BarPathSegment segment in body.Body)
            {
                double next = cursor + SegmentLength(segment);
                if (segment.Kind == BarSegmentKinds.Line && secondStart >= cursor && firstEnd <= next) inside = true;
                cursor = next;
            }
            if (!inside) throw new ArgumentException(BarEditingText.SplitOverlapOnLine);
        }

        // Marks that differ only in letter case count as duplicates.
        if (string.Equals(firstMark, secondMark, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(BarEditingText.SplitDuplicateMarks);
        // The first bar keeps the original EntityId, start hook and start mirror but gets a plain
        // finish; both bars lose ShapeRecipeId.
        BarCurveDocument first = PrimaryBody(
            model with { Mark = firstMark, ShapeRecipeId = null },
            Segments(body.Body, 0d, firstEnd),
            body.StartDegrees, 0, body.MirrorStart, false);
        // The second bar gets a fresh EntityId and no section reference or start hook, and keeps
        // the original finish hook and finish mirror.
        BarCurveDocument second = PrimaryBody(
            model with { Mark = secondMark, ShapeRecipeId = null, EntityId = Guid.NewGuid().ToString("D"), SectionReference = null },
            Segments(body.Body, secondStart, total),
            0, body.FinishDegrees, false, body.MirrorFinish);
        return new(first, second);
    }

    /// <summary>
    /// Clips the path to the station window from..to: each segment is trimmed to its overlap with
    /// the window, and pieces of 1e-8 mm or less, including segments wholly outside, are dropped.
    /// </summary>
    private static BarPathSegment[] Segments(IReadOnlyList<BarPathSegment> source, double from, double to)
    {
        List<BarPathSegment> result = new();
        double start = 0d;
        foreach (BarPathSegment segment in source)
        {
            double length = SegmentLength(segment);
            // A 1000 mm segment starting at station 1500 with window 1700 to 5000 keeps local 200
            // to 1000.
            double localStart = Math.Max(0d, from - start);
            double localEnd = Math.Min(length, to - start);
            if (localEnd - localStart > 1e-8)
                result.Add(segment with { StartMm = PointAtDistance(segment, localStart), EndMm = PointAtDistance(segment, localEnd) });
            start += length;
        }

        return result.ToArray();
    }

    /// <summary>
    /// Rebuilds the full segment list from a body and hook settings, keeping the document's
    /// diameter and tail lengths, and stores the angles it was given.
    /// </summary>
    private static BarCurveDocument PrimaryBody(BarCurveDocument document,
        IReadOnlyList<BarPathSegment> body, int startDegrees, int finishDegrees, bool mirrorStart, bool mirrorFinish)
    {
        // A missing detailing role defaults to Body and is written back into the document.
        string role = document.HookDetailingRole ?? BarHookDetailingRoles.Body;
        // A tail length is kept only for an end whose hook angle is non-zero.
        BarCurveDocument changed = document with
        {
            Segments = BarEndHookEditor.Build(body, document.DiameterMm, startDegrees, finishDegrees, mirrorStart, mirrorFinish, role,
                document.StartHookTailMm, document.FinishHookTailMm),
            StartHookDegrees = startDegrees,
            FinishHookDegrees = finishDegrees,
            HookDetailingRole = role,
            StartHookTailMm = startDegrees == 0 ? null : document.StartHookTailMm,
            FinishHookTailMm = finishDegrees == 0 ? null : document.FinishHookTailMm
        };
        // The result is validated and re-read through the hook reader here, so an edit giving a
        // bar that cannot be split back into body and hooks fails inside the operation itself.
        changed.Validate();
        BarEndHookEditor.Read(changed);
        return changed;
    }
}

/// <summary>Builds a bar centreline document with a new EntityId from a standard L, U or Z shape.</summary>
public static class BarCurveDocumentFactory
{
    /// <summary>Builds the shape centreline from straight segments and arcs with explicit centres; the
    /// bend centreline radius is the inside radius plus half the diameter.</summary>
    public static BarCurveDocument Create(string mark, double diameterMm, string steelGrade, int quantity,
        string shape, double segmentAMm, double segmentBMm, double offsetMm, double insideRadiusMm,
        string? standardProfileId = null)
    {
        // Diameter, inside radius and both legs must be finite and positive; offsetMm is checked
        // only for Z and ignored by L and U.
        if (!double.IsFinite(diameterMm) || diameterMm <= 0d) throw new ArgumentOutOfRangeException(nameof(diameterMm));
        if (!double.IsFinite(insideRadiusMm) || insideRadiusMm <= 0d) throw new ArgumentOutOfRangeException(nameof(insideRadiusMm));
        if (!double.IsFinite(segmentAMm) || segmentAMm <= 0d) throw new ArgumentOutOfRangeException(nameof(segmentAMm));
        if (!double.IsFinite(segmentBMm) || segmentBMm <= 0d) throw new ArgumentOutOfRangeException(nameof(segmentBMm));
        // Bends follow the bar centre, so inside radius 40 with diameter 16 gives a 48 mm
        // centreline radius.
        double centerlineRadius = insideRadiusMm + diameterMm / 2d;
        var segments = new List<BarPathSegment>();
        switch (shape)
        {
            case BarShapeNames.L:
                // L: leg A along +X from the origin, an anticlockwise quarter bend, then leg B
                // along +Y.
                Line(P(0, 0), P(segmentAMm, 0), segments);
                Arc(P(segmentAMm, 0), P(segmentAMm + centerlineRadius, centerlineRadius), P(segmentAMm, centerlineRadius), true, segments);
                Line(P(segmentAMm + centerlineRadius, centerlineRadius), P(segmentAMm + centerlineRadius, centerlineRadius + segmentBMm), segments);
                break;
            case BarShapeNames.U:
                // U needs span A to exceed two bend radii so the straight top between the bends
                // has positive length.
                if (segmentAMm <= 2d * centerlineRadius)
                    throw new ArgumentException(BarEditingText.UCenterlineSpanTooSmall, nameof(segmentAMm));
                // U: left leg B up the Y axis, a clockwise quarter bend, the top across, a second
                // clockwise bend, and the right leg back down to y = 0 at x = A.
                Line(P(0, 0), P(0, segmentBMm), segments);
                Arc(P(0, segmentBMm), P(centerlineRadius, segmentBMm + centerlineRadius), P(centerlineRadius, segmentBMm), false, segments);
                Line(P(centerlineRadius, segmentBMm + centerlineRadius), P(segmentAMm - centerlineRadius, segmentBMm + centerlineRadius), segments);
                Arc(P(segmentAMm - centerlineRadius, segmentBMm + centerlineRadius), P(segmentAMm, segmentBMm), P(segmentAMm - centerlineRadius, segmentBMm), false, segments);
                Line(P(segmentAMm, segmentBMm), P(segmentAMm, 0), segments);
                break;
            case BarShapeNames.Z:
                // Z needs the offset to exceed two bend radii so the middle leg has positive
                // length.
                if (!double.IsFinite(offsetMm) || offsetMm <= 2d * centerlineRadius)
                    throw new ArgumentException(BarEditingText.ZPitchTooSmall, nameof(offsetMm));
                // Z: leg A along +X, an anticlockwise bend up, a vertical leg, a clockwise bend
                // back to +X, then leg B at height offsetMm.
                Line(P(0, 0), P(segmentAMm, 0), segments);
                Arc(P(segmentAMm, 0), P(segmentAMm + centerlineRadius, centerlineRadius), P(segmentAMm, centerlineRadius), true, segments);
                Line(P(segmentAMm + centerlineRadius, centerlineRadius), P(segmentAMm + centerlineRadius, offsetMm - centerlineRadius), segments);
                Arc(P(segmentAMm + centerlineRadius, offsetMm - centerlineRadius), P(segmentAMm + 2d * centerlineRadius, offsetMm), P(segmentAMm + 2d * centerlineRadius, offsetMm - centerlineRadius), false, segments);
                Line(P(segmentAMm + 2d * centerlineRadius, offsetMm), P(segmentAMm + 2d * centerlineRadius + segmentBMm, offsetMm), segments);
                break;
            default:
                throw new NotSupportedException(BarEditingText.ShapeUnsupported);
        }

        // Schema version 2 and a new GUID are set here; mark, grade and quantity pass through
        // unchecked by this method and are left to Validate.
        var document = new BarCurveDocument
        {
            SchemaVersion = 2, EntityId = Guid.NewGuid().ToString("D"), Mark = mark,
            DiameterMm = diameterMm, SteelGrade = steelGrade, Quantity = quantity,
            Segments = segments, StandardProfileId = standardProfileId
        };
        document.Validate();
        return document;
    }

    internal static Point2 P(double x, double y) => new(x, y);

    private static void Line(Point2 p1, Point2 p2, List<BarPathSegment> segments) =>
        segments.Add(new() { Kind = BarSegmentKinds.Line, StartMm = p1, EndMm = p2 });

    private static void Arc(Point2 p1, Point2 p2, Point2 center, bool counterClockwise, List<BarPathSegment> segments) =>
        segments.Add(new() { Kind = BarSegmentKinds.Arc, StartMm = p1, EndMm = p2, CenterMm = center,
            CounterClockwise = counterClockwise });
}

/// <summary>Writes the bulge polyline vertices seen after a native edit in the host CAD back into
/// the bar curve document.</summary>
public static class BarCurveNativeEditReconciler
{
    /// <summary>Accepts only a move of the whole bar; each vertex bulge and relative position must
    /// stay unchanged within tolerance.</summary>
    public static BarCurveDocument ReconcileTranslation(
        BarCurveDocument existing,
        IReadOnlyList<BarPolylineBulgeGeometry.Vertex> observed,
        bool isCopy,
        string? newEntityId = null,
        double toleranceMm = 0.01)
    {
        ArgumentNullException.ThrowIfNull(existing, nameof(existing));
        ArgumentNullException.ThrowIfNull(observed, nameof(observed));
        existing.Validate();
        // The stored document is put into the same bulge vertex form the host reports, so the two
        // lists can be compared index by index.
        IReadOnlyList<BarPolylineBulgeGeometry.Vertex> original = BarPolylineBulgeGeometry.Convert(existing);
        // A changed vertex count means more than a move; ReconcileGeometry catches this and the
        // other InvalidOperationExceptions here and falls back to a full rebuild.
        if (observed.Count != original.Count)
            throw new InvalidOperationException(BarEditingText.TranslationVertexUnsupported);
        if (!double.IsFinite(toleranceMm) || toleranceMm <= 0d)
            throw new ArgumentOutOfRangeException(nameof(toleranceMm));
        // The offset comes from the first vertex; every vertex must then show that offset within
        // toleranceMm and the same bulge within 1e-8, so rotation or stretching is rejected.
        double dx = observed[0].PositionMm.X - original[0].PositionMm.X;
        double dy = observed[0].PositionMm.Y - original[0].PositionMm.Y;
        if (!double.IsFinite(dx) || !double.IsFinite(dy))
            throw new InvalidOperationException(BarEditingText.TranslationFinite);
        for (int i = 0; i < observed.Count; i++)
        {
            BarPolylineBulgeGeometry.Vertex expected = original[i], actual = observed[i];
            if (!double.IsFinite(actual.Bulge) || Math.Abs(actual.Bulge - expected.Bulge) > 1e-8 ||
                !double.IsFinite(actual.PositionMm.X) || !double.IsFinite(actual.PositionMm.Y) ||
                Math.Abs(expected.PositionMm.X + dx - actual.PositionMm.X) > toleranceMm ||
                Math.Abs(expected.PositionMm.Y + dy - actual.PositionMm.Y) > toleranceMm)
                throw new InvalidOperationException(BarEditingText.TranslationGeometryUnsupported);
        }
        // A modification keeps the existing id and forbids a new one; a copy needs a parsable GUID
        // different from the existing id, generated when none is given.
        string targetId = existing.EntityId;
        if (isCopy)
        {
            targetId = newEntityId ?? Guid.NewGuid().ToString("D");
            if (!Guid.TryParse(targetId, out _) || string.Equals(targetId, existing.EntityId, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(BarEditingText.NewEntityIdInvalid, nameof(newEntityId));
        }
        else if (newEntityId is not null)
            throw new ArgumentException(BarEditingText.NewEntityIdForbiddenForModified, nameof(newEntityId));
        // Every start, end and arc centre moves by the same offset, so lengths, radii and turning
        // directions stay as they were.
        var moved = existing with
        {
            EntityId = targetId,
            Segments = existing.Segments.Select(segment => segment with
            {
                StartMm = new(segment.StartMm.X + dx, segment.StartMm.Y + dy),
                EndMm = new(segment.EndMm.X + dx, segment.EndMm.Y + dy),
                CenterMm = segment.CenterMm is Point2 center ? new(center.X + dx, center.Y + dy) : null
            }).ToArray()
        };
        moved.Validate();
        BarPolylineBulgeGeometry.ValidateAgainst(moved, observed, toleranceMm);
        return moved;
    }

    /// <summary>
    /// Maps an edited polyline back onto the document: a pure move goes through
    /// ReconcileTranslation, and anything else rebuilds the segments from the vertices.
    /// </summary>
    public static BarCurveDocument ReconcileGeometry(BarCurveDocument existing,
        IReadOnlyList<BarPolylineBulgeGeometry.Vertex> observed)
    {
        existing.Validate();
        // Only InvalidOperationException means the edit was not a move; argument errors from the
        // translation still propagate.
        try { return ReconcileTranslation(existing, observed, false, null, 0.01); }
        catch (InvalidOperationException) { }
        // 2 to 10,001 vertices give 1 to 10,000 segments; stirrup bars cannot be rebuilt this way.
        if (observed.Count < 2 || observed.Count > 10_001)
            throw new ArgumentException(BarEditingText.RoundtripVertexCountInvalid);
        if (existing.StirrupShape is not null)
            throw new NotSupportedException(BarEditingText.RoundtripStirrupNeeded);
        var segments = new List<BarPathSegment>();
        // Each vertex's bulge describes the segment to the next vertex, so the last vertex's bulge
        // is not read.
        for (int i = 0; i < observed.Count - 1; i++)
        {
            BarPolylineBulgeGeometry.Vertex start = observed[i], end = observed[i + 1];
            double dx = end.PositionMm.X - start.PositionMm.X, dy = end.PositionMm.Y - start.PositionMm.Y;
            if (!double.IsFinite(start.Bulge) || !double.IsFinite(dx) || !double.IsFinite(dy) ||
                !double.IsFinite(start.PositionMm.X) || !double.IsFinite(start.PositionMm.Y) ||
                !double.IsFinite(end.PositionMm.X) || !double.IsFinite(end.PositionMm.Y) ||
                Math.Sqrt(dx * dx + dy * dy) < 1e-6)
                throw new ArgumentException(BarEditingText.RoundtripVertexInvalid);
            double bulge = start.Bulge;
            Point2? center = null;
            // Bulge is the tangent of a quarter of the included angle, so a near-zero bulge is a
            // straight line.
            if (Math.Abs(bulge) > 1e-10)
            {
                // This factor scales the chord's perpendicular from its midpoint to the centre:
                // bulge 0.5 over chord (100, 0) gives 0.375, a centre 37.5 above the midpoint and
                // radius 62.5; bulge 1, a half circle, puts the centre on the midpoint.
                double radius = (1d - bulge * bulge) / (4d * bulge);
                center = new((start.PositionMm.X + end.PositionMm.X) / 2d - dy * radius,
                    (start.PositionMm.Y + end.PositionMm.Y) / 2d + dx * radius);
            }

            // Positive bulge turns anticlockwise; IsAutomaticBend is carried over by index only
            // for arcs and only when the segment count is unchanged.
            segments.Add(new()
            {
                Kind = center is null ? BarSegmentKinds.Line : BarSegmentKinds.Arc,
                StartMm = start.PositionMm,
                EndMm = end.PositionMm,
                CenterMm = center,
                CounterClockwise = bulge > 0d,
                IsAutomaticBend = center is not null && existing.Segments.Count == observed.Count - 1 &&
                    existing.Segments[i].IsAutomaticBend
            });
        }

        var changed = existing with { Segments = segments };
        // Each hook is tested alone by zeroing the other end; if the reader throws for the start
        // on the new path, the start hook and its tail are cleared.
        try { BarEndHookEditor.Read(changed with { FinishHookDegrees = 0 }); }
        catch (InvalidOperationException) { changed = changed with { StartHookDegrees = 0, StartHookTailMm = null }; }
        // The finish is tested the same way, after any clearing of the start.
        try { BarEndHookEditor.Read(changed with { StartHookDegrees = 0 }); }
        catch (InvalidOperationException) { changed = changed with { FinishHookDegrees = 0, FinishHookTailMm = null }; }
        changed.Validate();
        BarPolylineBulgeGeometry.ValidateAgainst(changed, observed, 0.01);
        return changed;
    }
}

/// <summary>Samples a bar curve document into a list of centreline points for preview.</summary>
public static class BarCurvePreviewSampler
{
    /// <summary>A line segment adds its end point; an arc is sampled at equal angles with the given
    /// number of subdivisions, and its last point is the arc end point.</summary>
    public static IReadOnlyList<Point2> Sample(BarCurveDocument document, int subdivisionsPerArc = 32)
    {
        ArgumentNullException.ThrowIfNull(document, nameof(document));
        document.Validate();
        if (subdivisionsPerArc is < 2 or > 256) throw new ArgumentOutOfRangeException(nameof(subdivisionsPerArc));
        // The first segment's start opens the list and each segment adds only points after its own
        // start, so joints appear once; two lines and one arc at 32 subdivisions give 1 + 1 + 32 +
        // 1 = 35 points.
        var points = new List<Point2> { document.Segments[0].StartMm };
        foreach (BarPathSegment segment in document.Segments)
        {
            if (segment.Kind == BarSegmentKinds.Line) { points.Add(segment.EndMm); continue; }
            Point2 center = segment.CenterMm!.Value;
            double radius = center.DistanceTo(segment.StartMm);
            double a0 = Math.Atan2(segment.StartMm.Y - center.Y, segment.StartMm.X - center.X);
            // The raw angle difference is shifted into (0, 2π] for anticlockwise arcs and [-2π, 0)
            // for clockwise ones, so an arc whose ends coincide is sampled as a full circle.
            double sweep = Math.Atan2(segment.EndMm.Y - center.Y, segment.EndMm.X - center.X) - a0;
            if (segment.CounterClockwise) while (sweep <= 0d) sweep += 2 * Math.PI;
            else while (sweep >= 0d) sweep -= 2 * Math.PI;
            // The final sample is the stored end point rather than a computed one, so rounding
            // leaves no gap before the next segment.
            for (int j = 1; j <= subdivisionsPerArc; j++)
                if (j == subdivisionsPerArc) points.Add(segment.EndMm);
                else
                {
                    double angle = a0 + sweep * j / subdivisionsPerArc;
                    points.Add(new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
                }
        }

        return points;
    }
}
