/*
 * Splits a bar path into a body and recognised end hooks, and rebuilds a path from a body plus
 * chosen hooks. Read finds a hook by rebuilding candidate hooks with BuildEnd and matching them
 * against the final arc and tail line. The start end is handled by reversing the path, so both
 * ends share one detector. Build puts hooks back in path order, reversing the start hook so it
 * leads into the body. BarEndpointHookEdit passes Read's body, degrees and mirror flags straight
 * back into Build.
 */
using GalbeTor.Core;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
namespace GalbeTor.Core.Detailing;
public sealed record BarHookEditPath(IReadOnlyList<BarPathSegment> Body, int StartDegrees, int FinishDegrees, bool MirrorStart, bool MirrorFinish);
public static class BarEndHookEditor
{
    public static BarHookEditPath Read(BarCurveDocument document)
    {
        document.Validate();
        var first = document.Segments.ToArray(); var role = document.HookDetailingRole ?? ReinforcementAnchorageRole.StirrupLink;
        int start = 0; bool mirrorStart = false; int finish = 0; bool mirrorFinish = false;
        // Reversing order and direction turns a start hook into a trailing arc and line; on a
        // match its two segments are dropped from the front.
        var startPath = TryDetect(Enumerable.Reverse(first).Select(Reverse).ToArray(), document.DiameterMm, document.StartHookDegrees, role, document.StartHookTailMm, out start, out mirrorStart);
        // A document that declares a start hook which cannot be matched is rejected rather than
        // keeping the hook as body.
        if (startPath) first = first.Skip(2).ToArray(); else if (document.StartHookDegrees is > 0) throw new InvalidOperationException(GalbeTorText.Get("bar.edit.path"));
        // The finish test runs on the path already stripped of its start hook.
        var finishPath = TryDetect(first, document.DiameterMm, document.FinishHookDegrees, role, document.FinishHookTailMm, out finish, out mirrorFinish);
        if (finishPath) first = first.Take(first.Length - 2).ToArray(); else if (document.FinishHookDegrees is > 0) throw new InvalidOperationException(GalbeTorText.Get("bar.edit.path.2"));
        return new BarHookEditPath(first, start, finish, mirrorStart, mirrorFinish);
    }
    public static IReadOnlyList<BarPathSegment> Build(IReadOnlyList<BarPathSegment> body, double diameterMm, int startDegrees, int finishDegrees,
        bool mirrorStart, bool mirrorFinish, string role = "Link", double? startTailMm = null, double? finishTailMm = null)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (body.Count == 0) throw new ArgumentException(GalbeTorText.Get("bar.edit.body"));
        if (startDegrees is not (0 or 90 or 135 or 180) || finishDegrees is not (0 or 90 or 135 or 180)) throw new ArgumentOutOfRangeException(GalbeTorText.Get("bar.edit.0.90.135.180"));
        var segments = new List<BarPathSegment>();
        // The start hook is built off the reversed first segment, then reversed in order and
        // direction so the path runs from the hook tail into body[0].
        if (startDegrees != 0) segments.AddRange(BuildEnd(Reverse(body[0]), diameterMm, startDegrees, mirrorStart, role,
            tailMm: startTailMm).AsEnumerable().Reverse().Select(Reverse));
        segments.AddRange(body);
        if (finishDegrees != 0) segments.AddRange(BuildEnd(body[^1], diameterMm, finishDegrees, mirrorFinish, role,
            tailMm: finishTailMm));
        // The segment cap applies after the hooks are added.
        if (segments.Count > 10000) throw new ArgumentException(GalbeTorText.Get("bar.edit.large"));
        return segments;
    }
    /// <summary>
    /// Arcs flip their turning flag so the same arc is traced backwards; lines only swap ends.
    /// </summary>
    static BarPathSegment Reverse(BarPathSegment a) => a with { StartMm = a.EndMm, EndMm = a.StartMm,
        CounterClockwise = a.Kind == BarSegmentKind.Arc ? !a.CounterClockwise : a.CounterClockwise };
    static BarPathSegment[] BuildEnd(BarPathSegment a, double d, int deg, bool mirrored, string role, double? tailMm = null, double? minimumMandrelRadiusMm = null)
    {
        var end = a.EndMm; Point2 center; double incomingX, incomingY;
        // For an arc, the end tangent is the radius vector turned a quarter turn, with its sign
        // set by the turning direction. For a line, it is the chord.
        if (a.Kind == BarSegmentKind.Arc) { center = a.CenterMm!.Value; double sign = a.CounterClockwise ? 1 : -1; incomingX = -(end.Y - center.Y) * sign; incomingY = (end.X - center.X) * sign; }
        else { incomingX = a.EndMm.X - a.StartMm.X; incomingY = a.EndMm.Y - a.StartMm.Y; }
        double incomingLength = Math.Sqrt(incomingX * incomingX + incomingY * incomingY);
        if (!double.IsFinite(incomingLength) || incomingLength <= 0) throw new ArgumentException(GalbeTorText.Get("bar.edit.tangent"));
        // A unit-length lead-in ending at the bar end gives the factory the incoming direction.
        var points = new[] { new Point2(end.X - incomingX / incomingLength, end.Y - incomingY / incomingLength), end };
        var minimumMandrel = minimumMandrelRadiusMm ?? RegulationRules.Current.MandrelDiameterMm(d) / 2d;
        // An explicit mandrel radius, passed only when matching existing hooks, switches the
        // minimum tail to the Ec2 rules.
        double minimumTail = minimumMandrelRadiusMm is null ? RegulationRules.Current.HookTailMm(d, deg, role) : Ec2EndHookRules2004.MinimumTailMm(d, deg, role);
        // A requested tail shorter than the minimum is raised to it, and null takes the minimum.
        double tail = Math.Max(minimumTail, tailMm ?? minimumTail);
        // TryDetect compares the first two returned elements with the existing arc and tail.
        return BarHookPolylineFactory.AppendFinishHook(points, d, minimumMandrel, tail, deg, mirrored).Skip(1).ToArray();
    }
    /// <summary>Detects a previously generated synthetic hook and its current orientation axis.</summary>
    static bool TryDetect(IReadOnlyList<BarPathSegment> segments, double d, int? expectedDegrees, string expectedRole, double? expectedTailMm,
        out int degrees, out bool mirrored)
    {
        degrees = 0; mirrored = false;
        // At least three segments are needed because the segment before the arc supplies the
        // incoming tangent.
        if (expectedDegrees == 0 || segments.Count < 3 || segments[^2].Kind != BarSegmentKind.Arc || segments[^1].Kind != BarSegmentKind.Line) return false;
        // A clockwise arc reads as mirrored.
        var curve = segments[^2]; mirrored = !curve.CounterClockwise;
        foreach (var candidate in new[] { 90, 135, 180 })
        {
            if (expectedDegrees is { } e && candidate != e) continue;
            var tail = segments[^1];
            double tailLength = tail.StartMm.DistanceTo(tail.EndMm);
            if (expectedTailMm is { } expectedTail && Math.Abs(expectedTail - tailLength) > 1e-5) continue;
            // Without recorded degrees, the hook is rebuilt with the recommended Ec2 mandrel and
            // the requested tail. With recorded degrees, it uses the measured tail and the
            // measured mandrel radius, which is the arc's centreline radius less half the
            // diameter: a 40 mm radius on a 16 mm bar gives 32.
            var candidatePath = expectedDegrees is null ? BuildEnd(segments[^3], d, candidate, mirrored, expectedRole, expectedTailMm, minimumMandrelRadiusMm: Ec2BendDetailingRules2004.RecommendedMinimumMandrelDiameterMm(d) / 2)
                : BuildEnd(segments[^3], d, candidate, mirrored, expectedRole, tailLength,
                    curve.CenterMm!.Value.DistanceTo(curve.StartMm) - d / 2);
            if (SameSegment(candidatePath[0], curve) && SameSegment(candidatePath[1], tail)) { degrees = candidate; return true; }
        }
        // Reset so a failed match reports no mirroring.
        mirrored = false; return false;
    }
    static bool SameSegment(BarPathSegment a, BarPathSegment b)
    {
        if (a.Kind != b.Kind || a.StartMm.DistanceTo(b.StartMm) > 1e-5 || a.EndMm.DistanceTo(b.EndMm) > 1e-5) return false;
        // Arcs must also agree on direction and centre; lines only need matching ends.
        return a.Kind != BarSegmentKind.Arc || a.CounterClockwise == b.CounterClockwise && a.CenterMm!.Value.DistanceTo(b.CenterMm!.Value) <= 1e-5;
    }
}
