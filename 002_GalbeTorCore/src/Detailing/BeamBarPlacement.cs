/*
 * Works out and edits where a bar group runs along a beam, as start and end stations in
 * millimetres. Locate turns a placement kind, an index and two distances into stations that must
 * lie inside the cover. MoveEnd and MoveSectionGroup change one bar and hand it to Save, which
 * swaps or appends it and validates the new plan. ValidateReference checks that a stored reference
 * still gives the bar's stations, and ReflowBar re-resolves a bar after the beam changes. Bars
 * with an EditedShape are rejected or left as they are by most of these methods.
 */
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Re-locates a continuous bar. Over supports, its ends are measured from the support faces; in spans, from the span faces.</summary>
public static class BeamBarPlacement
{
    public static BeamBarGroup Locate(BeamDetailingPlan beam, BeamBarGroup bar, BeamBarPlacementKind kind, int reference, double firstMm, double secondMm)
    {
        if (!Enum.IsDefined(kind) || !double.IsFinite(firstMm) || !double.IsFinite(secondMm)) throw new ArgumentException("The bar location is invalid.");
        if (bar.EditedShape is not null && kind != BeamBarPlacementKind.Custom) throw new ArgumentException("Bars with custom shapes must stay custom.");
        double start, end;
        switch (kind)
        {
            case BeamBarPlacementKind.WholeBeam: start = beam.CoverMm; end = beam.LengthMm - beam.CoverMm; break;
            case BeamBarPlacementKind.OverSupport:
                if (reference < 0 || reference >= beam.Supports.Count || firstMm < 0 || secondMm < 0) throw new ArgumentException("The support location is invalid.");
                // This sums the widths of all earlier supports and the clear lengths of all
                // earlier spans, which gives the left face of the chosen support. For example,
                // with supports of 300 and 400 and a first span of 5000, index 1 gives 5300, so
                // the end is 5300 + 400 + secondMm.
                double centre = beam.Supports.Take(reference).Sum(s => s.WidthMm) + beam.Spans.Take(reference).Sum(s => s.ClearLengthMm);
                // Extensions that reach past the beam ends are clipped to the cover here, rather
                // than rejected.
                start = Math.Max(beam.CoverMm, centre - firstMm);
                end = Math.Min(beam.LengthMm - beam.CoverMm, centre + beam.Supports[reference].WidthMm + secondMm);
                break;
            case BeamBarPlacementKind.InSpan:
                var spans = beam.ClearSpans();
                if (reference < 0 || reference >= spans.Count || firstMm < 0 || secondMm < 0) throw new ArgumentException("The span location is invalid.");
                start = spans[reference].StartMm + firstMm;
                end = spans[reference].EndMm - secondMm;
                break;
            // For Custom, the two values are taken as absolute stations.
            default: start = firstMm; end = secondMm; break;
        }
        // This also rejects zero-length or reversed bars, such as an in-span bar whose two offsets
        // add up to at least the clear span.
        if (start < beam.CoverMm || end > beam.LengthMm - beam.CoverMm || end <= start) throw new ArgumentException("The bar must fit inside the beam concrete cover.");
        if (bar.EditedShape is not null && (Math.Abs(start - bar.StartMm) > 1e-7 || Math.Abs(end - bar.EndMm) > 1e-7))
            throw new ArgumentException("Bars with custom shapes must be moved section by section.");
        // A Custom placement drops the reference, so later reflows leave the bar's stations as
        // they are.
        return bar with { StartMm = start, EndMm = end, Reference = kind == BeamBarPlacementKind.Custom ? null : new(kind, reference, firstMm, secondMm) };
    }

    /// <summary>Moves an end with its support/span reference.</summary>
    public static BeamDetailingPlan MoveEnd(BeamDetailingPlan beam, string id, bool start, double stationMm)
    {
        if (!double.IsFinite(stationMm)) throw new ArgumentException("The bar end position is invalid.");
        var bar = beam.Bars.FirstOrDefault(b => b.Id == id) ?? throw new ArgumentException("Select an existing bar.");
        if (bar.EditedShape is not null) throw new ArgumentException("Custom bar shapes are locked to their measured length.");
        // The station is rounded to whole millimetres (12.5 becomes 13), then clamped so the ends
        // stay at least 1 mm apart and inside the cover.
        double moved = Math.Clamp(Math.Round(stationMm, 0, MidpointRounding.AwayFromZero),
            start ? beam.CoverMm : bar.StartMm + 1, start ? bar.EndMm - 1 : beam.LengthMm - beam.CoverMm);
        // If nothing moves, the same plan object is returned.
        if (Math.Abs(moved - (start ? bar.StartMm : bar.EndMm)) < 1e-7) return beam;
        var next = start ? bar with { StartMm = moved } : bar with { EndMm = moved };
        // Keep the support/span reference measurements valid
        if (bar.Reference is { Kind: BeamBarPlacementKind.OverSupport } reference)
        {
            double axis = beam.Supports.Take(reference.Index).Sum(s => s.WidthMm) + beam.Spans.Take(reference.Index).Sum(s => s.ClearLengthMm);
            // Dragging a start into or past the support face makes this negative, which turns the
            // bar into a free bar with no reference.
            double first = start ? axis - moved : reference.FirstMm;
            double second = start ? reference.SecondMm : moved - axis - beam.Supports[reference.Index].WidthMm;
            next = next with { Reference = first >= 0 && second >= 0 ? reference with { FirstMm = first, SecondMm = second } : null };
        }
        else if (bar.Reference is { Kind: BeamBarPlacementKind.InSpan } span)
        {
            var clear = beam.ClearSpans()[span.Index];
            // The offsets are measured inward from the span faces, so an end that leaves the span
            // drops the reference.
            double first = start ? moved - clear.StartMm : span.FirstMm;
            double second = start ? span.SecondMm : clear.EndMm - moved;
            next = next with { Reference = first >= 0 && second >= 0 ? span with { FirstMm = first, SecondMm = second } : null };
        }
        else next = next with { Reference = null };
        return Save(beam, next, insert: false);
    }

    public static void ValidateReference(BeamDetailingPlan beam, BeamBarGroup bar)
    {
        if (bar.Reference is not { } reference) return;
        // A Custom reference, or any reference on a shaped bar, can't be checked.
        if (reference.Kind == BeamBarPlacementKind.Custom || bar.EditedShape is not null) throw new ArgumentException($"The location references of {bar.Mark} are unavailable.");
        var resolved = Locate(beam, bar, reference.Kind, reference.Index, reference.FirstMm, reference.SecondMm);
        // The check fails if re-resolving moves either end by more than 1e-6 mm.
        if (Math.Abs(resolved.StartMm - bar.StartMm) > 1e-6 || Math.Abs(resolved.EndMm - bar.EndMm) > 1e-6) throw new ArgumentException($"The {bar.Mark} location dimensions are inconsistent with its plan length.");
    }

    public static BeamBarGroup ReflowBar(BeamDetailingPlan previous, BeamDetailingPlan next, BeamBarGroup bar)
    {
        // Shaped bars keep their stations.
        if (bar.EditedShape is not null) return bar;
        if (bar.Reference is { } reference) return Locate(next, bar, reference.Kind, reference.Index, reference.FirstMm, reference.SecondMm);
        // A free bar keeps its stations, except that an end sitting at the old cover snaps to the
        // new one. With length 6000 and cover 40, an end at 5960 becomes 6450 when the new length
        // is 6500 and the new cover is 50.
        return bar with
        {
            StartMm = Math.Abs(bar.StartMm - previous.CoverMm) < 1e-5 ? next.CoverMm : bar.StartMm,
            EndMm = Math.Abs(bar.EndMm - previous.LengthMm + previous.CoverMm) < 1e-5 ? next.LengthMm - next.CoverMm : bar.EndMm
        };
    }
    /// <summary>Moves a section instance in the detail drawing while preserving the beam plan offsets (mm).</summary>
    public static BeamDetailingPlan MoveSectionGroup(BeamDetailingPlan beam, string id, double deltaX, double deltaY)
    {
        if (!double.IsFinite(deltaX) || !double.IsFinite(deltaY)) throw new ArgumentException("The section move is invalid.");
        var bar = beam.Bars.FirstOrDefault(b => b.Id == id) ?? throw new ArgumentException("Select an existing bar.");
        if (bar.EditedShape is not null) throw new ArgumentException("Bars with custom shapes must stay in section.");
        // For bottom-face bars the vertical move is applied with its sign flipped.
        var next = bar with { SectionOffsetMm = bar.SectionOffsetMm + deltaX, LayerOffsetMm = bar.LayerOffsetMm + (bar.Face == BeamBarFace.Bottom ? -deltaY : deltaY) };
        return Save(beam, next, insert: false);
    }
    public static BeamDetailingPlan Save(BeamDetailingPlan beam, BeamBarGroup bar, bool insert)
    {
        // Inserting needs an id that is not yet used, while updating needs one that already
        // exists.
        if (insert == beam.Bars.Any(b => b.Id == bar.Id)) throw new ArgumentException(insert ? "Bar identifiers must be unique." : "Select an existing bar.");
        // A new plan and a new bar array are built, so the plan passed in is not changed.
        var next = beam with { Bars = insert ? beam.Bars.Append(bar).ToArray() : beam.Bars.Select(b => b.Id == bar.Id ? bar : b).ToArray() };
        next.Validate();
        return next;
    }
}
