/*
 * Edits return new stirrup distributions through record copies and leave the input plan unchanged.
 * Each edit first resolves the plan into a zone list through EffectiveZones, which also rejects an
 * invalid input plan, then changes one zone, boundary or offset. Because custom zone lengths must
 * sum to the usable length, a length change is balanced by a neighbouring zone. Every result goes
 * through Validated, so an edit that leaves a zone non-positive or the offsets out of range throws
 * instead of returning.
 */
using System.Linq;

namespace GalbeTor.Core.Detailing;

/// <summary>Pure edits for a stirrup distribution; every result is validated.</summary>
public static class StirrupDistributionEditor
{
    /// <summary>Returns the resolved zones for the current mode. Count mode gets a tiny spacing
    /// margin so rounding cannot add an extra station.</summary>
    public static IReadOnlyList<StirrupDistributionZone> EffectiveZones(StirrupDistribution plan)
    {
        _ = plan.StationsMm();
        // A fresh array, so the in-place writes made by later edits never reach the plan's own
        // zone list.
        if (plan.Mode == StirrupDistributionModes.Custom) return plan.Zones.ToArray();
        // Without the margin, rounding can push the length divided by the spacing just above Count
        // - 1, and the ceiling would add a station; for example, 900 mm with Count 10 gives
        // 8.999…, which rounds up to 9 intervals and 10 stations.
        double spacing = plan.Mode == StirrupDistributionModes.Count
            ? plan.UsableLengthMm / (plan.Count - 1) * (1 + 1e-12)
            : plan.MaximumSpacingMm;
        return new[] { new StirrupDistributionZone(plan.UsableLengthMm, spacing) };
    }

    /// <summary>
    /// Re-running StationsMm makes every edited plan throw on the same rules as a directly built
    /// one.
    /// </summary>
    private static StirrupDistribution Validated(StirrupDistribution plan)
    {
        _ = plan.StationsMm();
        return plan;
    }

    private static StirrupDistributionZone[] Editable(StirrupDistribution plan, int index)
    {
        var zones = EffectiveZones(plan).ToArray();
        if (index < 0 || index >= zones.Length) throw new ArgumentOutOfRangeException(nameof(index));
        return zones;
    }

    /// <summary>Changes one zone's spacing while preserving its boundaries and all other settings.</summary>
    public static StirrupDistribution SetZoneSpacing(StirrupDistribution plan, int index, double spacingMm)
    {
        var zones = Editable(plan, index);
        // Spacing is checked only by Validated, so zero or a non-finite value throws there.
        zones[index] = zones[index] with { MaximumSpacingMm = spacingMm };
        // Count plans become Uniform at the new spacing; non-custom modes read MaximumSpacingMm
        // and ignore Zones.
        return Validated(plan with
        {
            Mode = plan.Mode is StirrupDistributionModes.Custom or StirrupDistributionModes.MaximumSpacing
                ? plan.Mode : StirrupDistributionModes.Uniform,
            MaximumSpacingMm = plan.Mode == StirrupDistributionModes.Custom ? plan.MaximumSpacingMm : spacingMm,
            Zones = zones
        });
    }

    /// <summary>Changes one zone's length by taking or giving length from its adjacent zone.</summary>
    public static StirrupDistribution SetZoneLength(StirrupDistribution plan, int index, double lengthMm)
    {
        var zones = Editable(plan, index);
        if (!double.IsFinite(lengthMm) || lengthMm <= 0)
        { throw new ArgumentException("Distribution zone length must be finite and positive."); }
        if (zones.Length == 1)
        {
            // A single zone can only be split, so the remainder becomes a second zone: 3000 mm
            // usable with 1000 gives zones of 1000 and 2000 at equal spacing.
            if (Math.Abs(lengthMm - plan.UsableLengthMm) <= 0.001) return plan;
            if (lengthMm >= plan.UsableLengthMm) throw new ArgumentException("A one-zone distribution can only split the usable length into two non-empty zones.");
            return Validated(plan with
            {
                Mode = StirrupDistributionModes.Custom,
                Zones = new[] {
                    zones[0] with { LengthMm = lengthMm },
                    zones[0] with { LengthMm = plan.UsableLengthMm - lengthMm }
                }
            });
        }
        // The next zone absorbs the change, or the previous one for the last zone; shrinking it to
        // zero or below throws in Validated.
        int absorber = index == zones.Length - 1 ? index - 1 : index + 1;
        double delta = lengthMm - zones[index].LengthMm;
        zones[index] = zones[index] with { LengthMm = lengthMm };
        zones[absorber] = zones[absorber] with { LengthMm = zones[absorber].LengthMm - delta };
        return Validated(plan with { Mode = StirrupDistributionModes.Custom, Zones = zones });
    }

    /// <summary>Moves the boundary between two contiguous zones to an absolute station.</summary>
    public static StirrupDistribution MoveBoundary(StirrupDistribution plan, int leftZone, double stationMm)
    {
        var zones = Editable(plan, leftZone);
        if (leftZone >= zones.Length - 1) throw new ArgumentException("The final distribution zone has no right boundary.");
        // The left zone starts at the start offset plus the preceding lengths: offset 50 with
        // zones [1000, 2000] and station 1300 gives a length of 1250.
        double start = plan.StartOffsetMm + zones.Take(leftZone)
            .Sum(z => z.LengthMm);
        return SetZoneLength(plan, leftZone, stationMm - start);
    }

    /// <summary>Divides one zone into two editable zones with the same spacing.</summary>
    public static StirrupDistribution SplitZone(StirrupDistribution plan, int index, double stationMm)
    {
        var zones = Editable(plan, index);
        double start = plan.StartOffsetMm + zones.Take(index).Sum(z => z.LengthMm);
        // The station is absolute, so subtracting the zone's start gives the left part; the right
        // part is whatever remains of the zone.
        double left = stationMm - start;
        double right = zones[index].LengthMm - left;
        if (!double.IsFinite(left) || left <= 0 || right <= 0)
        { throw new ArgumentException("Split point must be strictly inside the selected stirrup zone."); }
        zones = zones.Take(index).Append(zones[index] with { LengthMm = left })
            .Append(zones[index] with { LengthMm = right }).Concat(zones.Skip(index + 1)).ToArray();
        return Validated(plan with { Mode = StirrupDistributionModes.Custom, Zones = zones });
    }

    /// <summary>Removes one zone and transfers its length to an adjacent zone, preserving the usable span.</summary>
    public static StirrupDistribution RemoveZone(StirrupDistribution plan, int index)
    {
        var zones = Editable(plan, index);
        if (zones.Length == 1) throw new ArgumentException("At least one distribution zone is required.");
        // The first zone gives its length to the second, and every other zone gives it to the one
        // before it.
        int absorber = index == 0 ? 1 : index - 1;
        zones[absorber] = zones[absorber] with { LengthMm = zones[absorber].LengthMm + zones[index].LengthMm };
        return Validated(plan with { Mode = StirrupDistributionModes.Custom, Zones = zones.Where((_, i) => i != index).ToArray() });
    }

    /// <summary>Changes the start and end offsets; custom plans adjust their first and last zones.</summary>
    public static StirrupDistribution SetOffsets(StirrupDistribution plan, double startMm, double endMm)
    {
        _ = plan.StationsMm();
        if (plan.Mode != StirrupDistributionModes.Custom) return Validated(plan with { StartOffsetMm = startMm, EndOffsetMm = endMm });
        var zones = plan.Zones.ToArray();
        // With one zone, zones[0] and zones[^1] are the same element, so both offset changes apply
        // to it in turn.
        zones[0] = zones[0] with { LengthMm = zones[0].LengthMm - startMm + plan.StartOffsetMm };
        zones[^1] = zones[^1] with { LengthMm = zones[^1].LengthMm - endMm + plan.EndOffsetMm };
        return Validated(plan with { StartOffsetMm = startMm, EndOffsetMm = endMm, Zones = zones });
    }
}
