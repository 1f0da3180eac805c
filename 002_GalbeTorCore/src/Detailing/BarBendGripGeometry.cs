using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Adapter over the end-hook editor: exposes the editable grip points of a hooked bar and validates/applies grip motion.</summary>
public static class BarBendGripGeometry
{
    static (BarHookEditPath Edit, IReadOnlyList<BarPathSegment> Round, double Radius) Prepare(BarCurveDocument model)
    {
        if (model.ReinforcementRole != ReinforcementRoles.Bar || model.StirrupShape is not null)
            throw new ArgumentException(Resources.Messages.BarGripEditingOnlyBarHooks);
        var edit = BarEndHookEditor.Read(model);
        // Each body segment is re-flagged as automatic or custom against the whole body, so a
        // single custom arc rejects the edit below.
        var all = edit.Body.Select((s, i) => s with { IsAutomaticBend = BarPreviewBends.IsAutomatic(edit.Body, i, model) }).ToArray();
        var round = all.Where(s => s.Kind == BarSegmentKind.Arc).ToArray();
        if (round.Any(s => !s.IsAutomaticBend)) throw new ArgumentException(Resources.Messages.BarGripEditingCustomBendEditable);
        // With no bends the radius falls back to half the mandrel diameter plus half the bar
        // diameter, i.e. the centreline radius of a standard bend; otherwise the first arc sets
        // the radius all others must match.
        double radius = round.Length == 0 ? (RegulationRules.Current.MandrelDiameterMm(model.DiameterMm) + model.DiameterMm) / 2 : round[0].CenterMm!.Value.DistanceTo(round[0].StartMm);
        if (round.Any(s => Math.Abs(s.CenterMm!.Value.DistanceTo(s.StartMm) - radius) > 1e-5)) throw new ArgumentException(Resources.Messages.BarGripEditingUniformBends);
        // Arcs are collapsed back to sharp vertices so grips act on the straight polyline; any
        // non-line left after that cannot be edited.
        var segments = BarAutomaticBends.Unround(all);
        if (segments.Any(s => s.Kind != BarSegmentKind.Line)) throw new ArgumentException(Resources.Messages.BarGripEditingOnlyLineSegments);
        return (edit, segments, radius);
    }

    /// <summary>Gets the editable points: hook start, every body vertex and hook finish (end points adjusted for the end hooks), followed by the midpoint of every body segment.</summary>
    public static IReadOnlyList<Point2> Points(BarCurveDocument model)
    {
        var (edit, body, _) = Prepare(model);
        var points = body.Select(s => s.StartMm).Append(body[^1].EndMm).ToArray();
        points[0] = SampleCenter(model, edit, start: true, points[0]);
        points[^1] = SampleCenter(model, edit, start: false, points[^1]);
        return points.Concat(body.Select(s => new Point2((s.StartMm.X + s.EndMm.X) / 2, (s.StartMm.Y + s.EndMm.Y) / 2))).ToArray();
    }

    /// <summary>For an end hook other than 0° or 180°, replaces the sampled point with the intersection of the lines through the two segments meeting at that end. A 0°/180° hook, a non-line segment or parallel segments keep the sampled point unchanged.</summary>
    static Point2 SampleCenter(BarCurveDocument model, BarHookEditPath edit, bool start, Point2 sampled)
    {
        int finish = start ? edit.StartDegrees : edit.FinishDegrees;
        if (finish is 0 or 180) return sampled;
        // The hook leg is the stored first or last segment, while the tail side is the adjacent
        // body segment; their extended lines meet at the visible corner.
        var leg = start ? model.Segments[0] : edit.Body[^1];
        var tail = start ? edit.Body[0] : model.Segments[^1];
        if (leg.Kind != BarSegmentKind.Line || tail.Kind != BarSegmentKind.Line) return sampled;
        double legDx = leg.EndMm.X - leg.StartMm.X, legDy = leg.EndMm.Y - leg.StartMm.Y;
        double tailDx = tail.EndMm.X - tail.StartMm.X, tailDy = tail.EndMm.Y - tail.StartMm.Y;
        double denom = legDx * tailDy - legDy * tailDx;
        if (Math.Abs(denom) < 1e-9) return sampled; // Parallel (antiparallel) degenerate case keeps the sampled point.
        // Parametric line intersection: t scales the leg direction, so t = 1 lands on the leg's
        // end point.
        double t = ((tail.StartMm.X - leg.StartMm.X) * tailDy - (tail.StartMm.Y - leg.StartMm.Y) * tailDx) / denom;
        return new Point2(leg.StartMm.X + t * legDx, leg.StartMm.Y + t * legDy);
    }

    /// <summary>Moves a set of editable grip points (0 = hook start, 1..N-1 = body vertices, N = hook finish, N+1..2N = segment midpoints) by one delta, reapplies automatic bends and end hooks, and revalidates the finished centreline.</summary>
    public static BarCurveDocument Move(BarCurveDocument model, IReadOnlyList<int> grips, Point2 deltaMm)
    {
        if (!double.IsFinite(deltaMm.X) || !double.IsFinite(deltaMm.Y)) throw new ArgumentException(Resources.Messages.BarGripEditingFiniteDelta);
        var (edit, body, radius) = Prepare(model);
        int bodyCount = body.Count;
        var points = body.Select(s => s.StartMm).Append(body[^1].EndMm).ToArray();
        var indices = new HashSet<int>();
        foreach (int grip in grips)
        {
            // Valid grips run 0..2N for N body segments; anything outside throws before any point
            // is moved.
            if (grip < 0 || grip > 2 * bodyCount) throw new ArgumentOutOfRangeException(Resources.Messages.BarGripEditingInvalidGrip);
            // A segment midpoint (bodyCount + 1 .. 2*bodyCount) moves BOTH of the two points it sits between, like a translation.
            if (grip <= bodyCount) indices.Add(grip);
            else { int from = grip - bodyCount - 1; indices.Add(from); indices.Add(from + 1); }
        }
        // The set ensures a vertex shared by a selected vertex grip and a selected midpoint grip
        // moves only once, not by twice the delta.
        foreach (int index in indices) points[index] = new Point2(points[index].X + deltaMm.X, points[index].Y + deltaMm.Y);
        // Bends are rebuilt at the preserved uniform radius; a move that makes a bend vanish or
        // appear changes the count and is rejected below.
        var rebodied = BarAutomaticBends.Apply([.. points.Zip(points.Skip(1), (a, b) => new BarPathSegment { Kind = BarSegmentKind.Line, StartMm = a, EndMm = b })], model.DiameterMm, radius);
        if (rebodied.Count != edit.Body.Count) throw new ArgumentException(Resources.Messages.BarGripEditingStructureChanged);
        double diameter = model.DiameterMm;
        int startDegrees = edit.StartDegrees, finishDegrees = edit.FinishDegrees;
        bool mirrorStart = edit.MirrorStart, mirrorFinish = edit.MirrorFinish;
        string role = model.HookDetailingRole ?? HookDetailingRoles.Default;
        // When no hook tail was recorded, a hooked end derives it from the chord of the stored end segment.
        double? tailAtStart = model.StartHookTailMm
            ?? (startDegrees > 0 ? model.Segments[0].StartMm.DistanceTo(model.Segments[0].EndMm) : null);
        double? tailAtFinish = model.FinishHookTailMm
            ?? (finishDegrees > 0 ? model.Segments[^1].StartMm.DistanceTo(model.Segments[^1].EndMm) : null);
        var segments = BarEndHookEditor.Build(rebodied, diameter, startDegrees, finishDegrees, mirrorStart, mirrorFinish, role,
            tailAtStart, tailAtFinish);
        var candidate = model with { Segments = segments };
        // Validation runs on the rebuilt copy, so a failing move throws and the input document is
        // left unchanged.
        candidate.Validate();
        return candidate;
    }
}
