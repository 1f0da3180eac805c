using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Adapts repeated beam stirrup zones to the same offset/range/remainder
/// vocabulary used by slab stirrups. The canonical beam remains zone-based;
/// this layer expands contiguous repeats of the same shape for editing.
/// </summary>
public static class BeamDistributionEditing
{
    private static BeamStirrupZone[] Selected(BeamDetailingPlan beam, string selectedId)
    {
        beam.Validate();
        // Zones are walked in station order so that neighbours in the array are neighbours along
        // the beam, whatever order the plan stores them in.
        var ordered = beam.Zones.OrderBy(z => z.StartMm).ToArray();
        var selected = Array.FindIndex(ordered, z => z.Id == selectedId);
        if (selected < 0) throw new ArgumentException(Strings.Get(Key.BeamDistributionSelectionMissingError));
        var sources = beam.BuildSources(1).ToDictionary(s => s.Slot, s => s.Document);
        int start = selected, end = selected;
        // Growth stops at the first gap wider than 1e-6 mm or the first change of shape, so the
        // result is one unbroken run that always contains the selected zone.
        while (start > 0 && Math.Abs(ordered[start - 1].EndMm - ordered[start].StartMm) < 1e-6 &&
               BeamDetailingPlan.SamePositionShape(sources[ordered[selected].Id], sources[ordered[start - 1].Id])) start--;
        while (end + 1 < ordered.Length && Math.Abs(ordered[end].EndMm - ordered[end + 1].StartMm) < 1e-6 &&
               BeamDetailingPlan.SamePositionShape(sources[ordered[selected].Id], sources[ordered[end + 1].Id])) end++;
        // The range end is exclusive, so start 2 and end 4 return the three zones at indices 2, 3
        // and 4.
        return ordered.AsSpan(start, end + 1 - start).ToArray();
    }

    public static StirrupDistribution Distribution(BeamDetailingPlan beam, string selectedId) // justified: one repeated zone becomes one ordered distribution in its own mm/None vocabulary
    {
        var repeats = Selected(beam, selectedId);
        var distribution = new StirrupDistribution { // justified: distribution offsets are longitudinal grid intervals, never section coordinates
            StartMm = new(0, 0),
            EndMm = new(beam.LengthMm, 0),
            StartOffsetMm = repeats[0].StartMm,
            EndOffsetMm = beam.LengthMm - repeats[^1].EndMm,
            ReferenceSide = Strings.Get(Key.BeamCuts),
            Mode = repeats.Length == 1 ? Strings.Get(Key.StirrupDistributionCountMode)
                : Strings.Get(Key.StirrupDistributionRangeMode),
            MaximumSpacingMm = repeats[0].SpacingMm,
            Zones = repeats.Select(z => new StirrupDistributionZone(z.EndMm - z.StartMm, z.SpacingMm)).ToArray()
        };
        // The stations are computed once here so an inconsistent distribution throws before it
        // reaches the editor.
        distribution.StationsMm();
        return distribution;
    }

    /// <summary>
    /// Accepts only a faithful replacement of the exact repeated selection.
    /// Marks and stations are output identities, not editor authority.
    /// </summary>
    public static BeamDetailingPlan Apply(BeamDetailingPlan beam, string selectedId,
        StirrupDistribution distribution, IEnumerable<string>? reservedMarks = null)
    {
        var ordered = Selected(beam, selectedId);
        // Only distributions that still lie on the longitudinal axis from 0 to the beam length can
        // be mapped back to zone stations.
        if (distribution.StartMm.DistanceTo(new Point2(0, 0)) > 1e-6 ||
            distribution.EndMm.DistanceTo(new Point2(beam.LengthMm, 0)) > 1e-6)
            throw new ArgumentException(Strings.Get(Key.BeamDistributionLongitudinalAxisError));
        var groups = StirrupDistributionEditor.EffectiveZones(distribution);
        var groupIds = ordered.Select(z => z.Id).ToHashSet();
        // Zones outside the run are kept unchanged, and the run is rebuilt entirely from the
        // edited groups.
        var zones = beam.Zones.Where(z => !groupIds.Contains(z.Id)).ToList();
        var editedIds = new HashSet<string>();
        var marks = beam.Bars.Select(b => b.Mark)
            .Concat(beam.Zones.Select(z => z.Mark))
            .Concat(reservedMarks ?? [])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Mark numbers are plan-unique, not name-parsed. The original repeated
        // zone intentionally contributes no name seed here because rewriting a
        // range is exactly when patterns such as A/B/C are created or retired;
        // checking every ID preserves unrelated identities without requiring a
        // particular notation convention.
        string NextNumericMark()
        {
            var next = 1;
            while (marks.Contains(next.ToString())) next++;
            var mark = next.ToString();
            marks.Add(mark);
            return mark;
        }
        var start = distribution.StartOffsetMm;
        foreach (var group in groups)
        {
            var end = start + group.LengthMm;
            // Preserve lane segmentation only from the original repeat whose
            // exact length contains most of this output. Unrelated overlaps are
            // not merged merely because they happen to be contiguous.
            var source = ordered.OrderByDescending(z => Math.Max(0, Math.Min(end, z.EndMm) - Math.Max(start, z.StartMm))).First();
            // The first group that draws on a given source keeps its Id and mark. Later groups
            // that draw on the same source get a fresh Id and the lowest unused numeric mark.
            var preserved = editedIds.Add(source.Id);
            zones.Add(source with
            {
                Id = preserved ? source.Id : Guid.NewGuid().ToString("N"),
                Mark = preserved ? source.Mark : NextNumericMark(),
                StartMm = start,
                EndMm = end,
                SpacingMm = group.MaximumSpacingMm
            });
            // Groups are laid end to end from the start offset, so the zones they produce stay
            // contiguous.
            start = end;
        }
        var edited = beam with { Zones = zones.OrderBy(z => z.StartMm).ToArray() };
        // Validation runs on the finished plan, so overlaps or gaps with the kept zones throw
        // instead of being returned.
        edited.Validate();
        return edited;
    }
}
