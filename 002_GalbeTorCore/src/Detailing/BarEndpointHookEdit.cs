/*
 * Changes the hook at one end of a free reinforcement bar while keeping the other end's hook,
 * mirror and tail. It reads the path with BarEndHookEditor.Read and rebuilds it with Build. Toward
 * builds both mirror variants and keeps the one whose edited end lands nearer a cursor.
 */
using GalbeTor.Core;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
namespace GalbeTor.Core.Detailing;
/// <summary>Changes one ordinary bar's ends without touching snapshot distributions or building membership.</summary>
public static class BarEndpointHookEdit
{
    public static BarCurveDocument Change(BarCurveDocument original, bool start, int degrees, bool mirrored, bool preserveTail = false)
    {
        if (original.ReinforcementRole != ReinforcementAnchorageRole.Reinforcement || original.StirrupShape is not null || original.SlabRebarAreaId is not null)
            throw new ArgumentException(GalbeTorText.Get("bar.member.free.bars"));
        if (degrees is not (0 or 90 or 135 or 180)) throw new ArgumentException(GalbeTorText.Get("bar.0.90.135.180"));
        var current = BarEndHookEditor.Read(original);
        // Unless preserveTail is set, the edited end gets a null tail, so Build uses the
        // regulation minimum. A kept end reuses its recorded tail, or, for a hook stored without
        // one, the length of its outermost segment.
        double? tail = start && !preserveTail ? null : original.StartHookTailMm ?? (current.StartDegrees <= 0 ? null : original.Segments[0].StartMm.DistanceTo(original.Segments[0].EndMm));
        double? finishTail = !start && !preserveTail ? null : original.FinishHookTailMm ?? (current.FinishDegrees <= 0 ? null : original.Segments[^1].StartMm.DistanceTo(original.Segments[^1].EndMm));
        int startDegrees = start ? degrees : current.StartDegrees, finishDegrees = start ? current.FinishDegrees : degrees;
        // The hook role defaults to StirrupLink when the bar records none.
        var segments = BarEndHookEditor.Build(current.Body, original.DiameterMm, startDegrees, finishDegrees,
            start ? mirrored : current.MirrorStart, start ? current.MirrorFinish : mirrored, original.HookDetailingRole ?? ReinforcementAnchorageRole.StirrupLink, tail, finishTail);
        var result = original with { Segments = segments, StartHookDegrees = startDegrees, FinishHookDegrees = finishDegrees, StartHookTailMm = tail, FinishHookTailMm = finishTail };
        result.Validate(); return result;
    }
    public static BarCurveDocument Toward(BarCurveDocument original, bool start, int degrees, Point2 cursorMm)
    {
        var plain = Change(original, start, degrees, false);
        // Without a hook there is no mirror choice, so the flipped build is skipped.
        if (degrees == 0) return plain;
        var flipped = Change(original, start, degrees, true);
        Point2 end(BarCurveDocument a) => start ? a.Segments[0].StartMm : a.Segments[^1].EndMm;
        // Ties keep the unmirrored variant.
        return end(plain).DistanceTo(cursorMm) <= end(flipped).DistanceTo(cursorMm) ? plain : flipped;
    }
}
