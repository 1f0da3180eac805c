/*
 * Reads a stirrup distribution as constant-spacing zones and moves its endpoints. Zones walks the
 * effective zones from the start offset, giving each its span, station count and spacing, and
 * throws when the counts do not add up to the computed stations. Resize swaps in new endpoints,
 * rescales zone lengths in equal-ratio mode, and calls StationsMm on both the old and the new plan
 * as validation.
 */
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Editable constant-spacing span, including its first edge station.</summary>
public sealed record SlabBarSeriesZone(
    int Index, double StartMm, double EndMm, int Count, double ActualSpacingMm);

/// <summary>Expand and resize a ObjectARX-compatible stirrup distribution without changing rebar shapes.</summary>
public static class SlabBarSeries
{
    /// <summary>Return one row per zone without expanding the count.</summary>
    public static IReadOnlyList<SlabBarSeriesZone> Zones(StirrupDistribution plan)
    {
        var stations = plan.StationsMm();
        var stored = StirrupDistributionEditor.EffectiveZones(plan);
        var zones = new List<SlabBarSeriesZone>();
        var start = plan.StartOffsetMm;
        var retained = 0;
        for (var i = 0; i < stored.Count; i++)
        {
            // The last zone absorbs whatever length is left before the end offset, whatever its
            // stored length.
            var length = i == stored.Count - 1
                ? plan.LengthMm - plan.EndOffsetMm - start
                : stored[i].LengthMm;
            var end = start + length;
            // Example for the spacing-limited case: a 1000 mm zone with a maximum spacing of 150
            // gets ceil(6.67) = 7 spans at 142.86 mm; at least one span is always used.
            var span = plan.Mode == StirrupDistribution.FixedCountMode
                ? plan.Count - 1
                : plan.Mode == StirrupDistribution.ExactIntervalsMode
                    ? stations.Count - 1
                    : Math.Max(1, (int)Math.Ceiling(length / stored[i].MaximumSpacingMm));
            // Only the first zone adds its edge station, since each later zone starts at the
            // previous zone's last station.
            var count = span + (i == 0 ? 1 : 0);
            retained += count;
            var spacing = plan.Mode == StirrupDistribution.ExactIntervalsMode
                ? stations.Zip(stations.Skip(1), (a, b) => b - a).Max()
                : length / span;
            zones.Add(new(i, start, end, count, spacing));
            start = end;
        }

        // The zone counts must add up to the computed station count, otherwise the document is
        // rejected.
        if (retained != stations.Count)
        {
            throw new ArgumentException("Existing distribution zones do not represent the authored count.");
        }

        return zones;
    }

    /// <summary>Resize endpoints while retaining zone proportions where geometry permits.</summary>
    public static StirrupDistribution Resize(
        StirrupDistribution plan, Point2 start, Point2 end)
    {
        _ = plan.StationsMm(); // Validate the current document before rewriting it.
        var result = plan with { StartMm = start, EndMm = end };
        // The new endpoints must give a finite length and at least 1.0 of usable length.
        if (!double.IsFinite(result.LengthMm) || result.UsableLengthMm < 1.0)
        {
            throw new ArgumentException("Replacement endpoints produce an invalid rebar series.");
        }

        if (plan.Mode == StirrupDistribution.EqualRatioMode)
        {
            result = result with
            {
                Zones = plan.Zones.Select(z => z with { LengthMm = z.LengthMm * result.UsableLengthMm / plan.UsableLengthMm })
                          .ToArray(),
            };
        }

        // Station computation is run again on the result so that an invalid rewritten plan is
        // caught before it is returned.
        _ = result.StationsMm();
        return result;
    }
}
