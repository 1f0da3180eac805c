namespace GalbeTor.Core.Detailing;

/// <summary>
/// Applies a dimension or cut edit to a beam while keeping geometry that
/// references the old dimensions consistent. Bars are rebuilt every change,
/// stirrup zones that end at a changed cover move with it, and a cut keeps
/// its relative station in the new beam.
/// </summary>
public static class BeamPreviewEditing
{
    /// <summary>Inverse of the preview's world-x mapping; the result is clamped onto the beam face.</summary>
    public static double StationFromView(double viewX, double originX, double pixelsPerMm, double lengthMm)
    {
        // Rejects non-finite inputs and a non-positive scale or length before dividing by the
        // scale.
        if (new[] { viewX, originX, pixelsPerMm, lengthMm }.Any(v => !double.IsFinite(v)) ||
            pixelsPerMm <= 0 || lengthMm <= 0) throw new ArgumentException("The preview mapping is not finite.");
        return Math.Clamp((viewX - originX) / pixelsPerMm, 0, lengthMm);
    }

    /// <summary>
    /// Rounds to whole millimetres, with halves rounding away from zero, so 12.5 becomes 13.
    /// </summary>
    private static double R0(double value)
    {
        if (!double.IsFinite(value)) throw new ArgumentException("The dimension is not finite.");
        return Math.Round(value, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Applies <paramref name="kind"/> to one addressed dimension and reflows
    /// the beam.
    /// </summary>
    public static BeamDetailingPlan SetDimension(BeamDetailingPlan plan, string kind, int index, double valueMm)
    {
        // Only finiteness is checked here; range rules are left to Validate after the reflow.
        if (!double.IsFinite(valueMm)) throw new ArgumentException("The dimension is not finite.");
        BeamDetailingPlan next = kind switch
        {
            "Width" => plan with { WidthMm = valueMm },
            "Height" => plan with { HeightMm = valueMm },
            "Cover" => plan with { CoverMm = valueMm },
            "FlangeWidth" => plan with { FlangeWidthMm = valueMm },
            "FlangeDepth" => plan with { FlangeDepthMm = valueMm },
            "EffectiveFlange" => plan with { EffectiveFlangeWidthMm = valueMm },
            "Span" when index >= 0 && index < plan.Spans.Count =>
                plan with
                {
                    Spans = plan.Spans.Select((s, i) => i == index ? s with { ClearLengthMm = valueMm } : s).ToArray()
                },
            "Support" when index >= 0 && index < plan.Supports.Count =>
                plan with
                {
                    Supports = plan.Supports.Select((s, i) => i == index ? s with { WidthMm = valueMm } : s).ToArray()
                },
            _ => throw new ArgumentException("Unknown dimension.")
        };
        // Every edit goes through Reflow, so bars are rebuilt against the new dimensions even when
        // nothing else moves.
        return Reflow(plan, next);
    }

    /// <summary>
    /// Applies a new section width, height and cover through the same reflow
    /// as the single dimensions.
    /// </summary>
    public static BeamDetailingPlan SetSection(BeamDetailingPlan plan, double widthMm, double heightMm, double coverMm)
    {
        return Reflow(plan, plan with { WidthMm = widthMm, HeightMm = heightMm, CoverMm = coverMm });
    }

    private static BeamDetailingPlan Reflow(BeamDetailingPlan plan, BeamDetailingPlan next)
    {
        // Zones and cuts are remapped only when the length or the cover changed.
        if (Math.Abs(next.LengthMm - plan.LengthMm) > 1e-8 || next.CoverMm != plan.CoverMm)
        {
            // A zone whose start sits at cover plus half its diameter is treated as anchored to
            // the cover and follows the new cover; an end at length minus cover minus half
            // diameter follows likewise. Other zone ends stay put.
            double oldEnd = plan.LengthMm - plan.CoverMm, newEnd = next.LengthMm - next.CoverMm;
            // Cuts keep their relative station. For example, a cut at 2500 on a 5000 beam moves to
            // 3000 when the beam becomes 6000.
            next = next with
            {
                Zones = plan.Zones.Select(z => z with
                {
                    StartMm = Math.Abs(z.StartMm - plan.CoverMm - z.DiameterMm / 2) < 1e-5
                        ? next.CoverMm + z.DiameterMm / 2 : z.StartMm,
                    EndMm = Math.Abs(z.EndMm - oldEnd + z.DiameterMm / 2) < 1e-5
                        ? newEnd - z.DiameterMm / 2 : z.EndMm
                }).ToArray(),
                Cuts = plan.Cuts.Select(c => c with { StationMm = c.StationMm * next.LengthMm / plan.LengthMm }).ToArray()
            };
        }
        // Reflow every bar against the new dimensions.
        next = next with { Bars = plan.Bars.Select(d => BeamBarPlacement.ReflowBar(plan, next, d)).ToArray() };
        // Validation runs on the finished plan, so an invalid edit throws instead of being
        // returned.
        next.Validate();
        return next;
    }

    /// <summary>
    /// Sets one cut's centreline station, rounded and clamped onto the beam. A
    /// move that does not change the station returns the plan untouched.
    /// </summary>
    public static BeamDetailingPlan MoveCut(BeamDetailingPlan plan, string cutId, double stationMm)
    {
        BeamCut old = plan.Cuts.FirstOrDefault(c => c.Id == cutId) ??
            throw new ArgumentException("No such cut.");
        // The station is rounded to whole millimetres before it is clamped onto the beam.
        double station = Math.Clamp(R0(stationMm), 0, plan.LengthMm);
        // An unchanged station returns the same plan instance, which skips validation.
        if (Math.Abs(old.StationMm - station) < 1e-8) return plan;
        BeamDetailingPlan next = plan with
        {
            Cuts = plan.Cuts.Select(c => c.Id == cutId ? c with { StationMm = station } : c).ToArray()
        };
        next.Validate();
        return next;
    }
}

/// <summary>A point in the preview world.</summary>
public readonly record struct BeamScenePoint(double X, double Y, double Z);

/// <summary>
/// A polyline bar in the 3-D preview, tagged with the schedule row and mark it
/// draws so hover and selection can talk about the same bar the schedule does.
/// </summary>
public sealed record BeamScenePath(
    string ParentId,
    string Mark,
    double DiameterMm,
    bool Stirrup,
    IReadOnlyList<BeamScenePoint> Points);
