/*
 * Joins two compatible ordinary bars into one bar document. It checks that both bars are of the
 * same kind and have matching properties, then tries all four pairings of their ends and picks the
 * closest one. It reverses whichever bar needs it so that the bars run head to tail, and merges
 * any straight lines that continue each other in the same direction. The far-end hook settings
 * move onto the result, which is checked again before it is returned.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public static class BarJoinOperations
{
    /// <summary>Joins two ordinary bars end to end, aligning common endpoints and combining colinear lines.</summary>
    public static BarCurveDocument Join(BarCurveDocument first, BarCurveDocument second)
    {
        first.Validate();
        second.Validate();
        // Two documents with the same EntityId are treated as the same bar, even if their contents
        // differ.
        if (first.EntityId == second.EntityId)
            throw new ArgumentException("A bar cannot be joined to itself.");
        if (new[] { first, second }.Any(m => m.ReinforcementRole != BarCurvePersistence.ReinforcementBarRole ||
            m.StirrupShape is not null || m.BarDistribution is not null || m.Distribution is not null ||
            m.SlabRebarAreaId is not null))
            throw new ArgumentException("Select two ordinary reinforcement bars to join.");
        if (first.DiameterMm != second.DiameterMm || first.SteelGrade != second.SteelGrade ||
            first.Quantity != second.Quantity || first.DrawingUnitMm != second.DrawingUnitMm ||
            first.ElementId != second.ElementId || first.ElementGroup != second.ElementGroup ||
            first.NominalCoverMm != second.NominalCoverMm ||
            first.StandardProfileId != second.StandardProfileId || first.StandardEdition != second.StandardEdition ||
            first.StandardJurisdiction != second.StandardJurisdiction || first.RegulationsRevision != second.RegulationsRevision)
            throw new ArgumentException("Ordinary bars can be joined only when diameter, grade, quantity, scale, element assignment and cover also match.");
        // A missing section reference on one side is allowed; the result then takes the section
        // reference that is present.
        if (first.SectionReference is not null && second.SectionReference is not null &&
            first.SectionReference != second.SectionReference)
            throw new ArgumentException("Bars assigned to different sections cannot be joined.");
        var firstHooks = BarEndHookEditor.Read(first);
        var secondHooks = BarEndHookEditor.Read(second);

        // Try both orientations of each bar and pick the closest pair of ends.
        var alignment = new[] { false, true }
            .SelectMany(firstReverse => new[] { false, true }.Select(secondReverse =>
            {
                // When FirstReverse is true, the first bar's start is the joining end, so that bar
                // is later reversed to end there. When SecondReverse is true, the second bar's end
                // is the joining end.
                var firstPoint = firstReverse ? firstHooks.Body[0].StartMm : firstHooks.Body[^1].EndMm;
                var secondPoint = secondReverse ? secondHooks.Body[^1].EndMm : secondHooks.Body[0].StartMm;
                return (FirstReverse: firstReverse, SecondReverse: secondReverse,
                    Distance: firstPoint.DistanceTo(secondPoint));
            }))
            .OrderBy(c => c.Distance)
            .First();
        // The ends must lie within 0.01 of each other. The next steps close this small gap by
        // snapping the second bar's start onto the first bar's end.
        if (alignment.Distance > 0.01)
            throw new ArgumentException("Select the end points of the two bars.");

        var firstHookDegrees = alignment.FirstReverse ? firstHooks.StartDegrees : firstHooks.FinishDegrees;
        var secondHookDegrees = alignment.SecondReverse ? secondHooks.FinishDegrees : secondHooks.StartDegrees;
        // Only the hooks at the shared ends must be absent; the outer hooks are kept on the
        // result.
        if (firstHookDegrees != 0 || secondHookDegrees != 0)
            throw new ArgumentException("Remove the hook at each common join end before joining bars.");

        BarPathSegment[] firstSegments = (alignment.FirstReverse
                ? first.Segments.Reverse().Select(Reverse)
                : first.Segments).ToArray();
        BarPathSegment[] secondSegments = (alignment.SecondReverse
                ? second.Segments.Reverse().Select(Reverse)
                : second.Segments).ToArray();
        // This snap keeps the path continuous, so a gap under 0.01 does not survive into the
        // joined segments.
        secondSegments[0] = secondSegments[0] with { StartMm = firstSegments[^1].EndMm };

        var combined = firstSegments.Concat(secondSegments).ToArray();
        var joined = new List<BarPathSegment>();
        foreach (var segment in combined)
        {
            if (joined.Count > 0 && segment.Kind == "line" && joined[^1].Kind == "line")
            {
                var previous = joined[^1];
                var previousDx = previous.EndMm.X - previous.StartMm.X;
                var previousDy = previous.EndMm.Y - previous.StartMm.Y;
                var currentDx = segment.EndMm.X - segment.StartMm.X;
                var currentDy = segment.EndMm.Y - segment.StartMm.Y;
                // The cross product divided by both lengths is the sine of the angle between the
                // lines. The dot-product test rejects a line that turns back on itself. For
                // example, (0,0)-(100,0) followed by (100,0)-(250,0) gives cross 0 and dot 15000,
                // so the two merge into (0,0)-(250,0).
                var cross = Math.Abs(previousDx * currentDy - previousDy * currentDx);
                var tolerance = 1e-7 * previous.StartMm.DistanceTo(previous.EndMm) *
                    segment.StartMm.DistanceTo(segment.EndMm);
                if (cross <= tolerance && previousDx * currentDx + previousDy * currentDy > 0)
                {
                    joined[^1] = previous with { EndMm = segment.EndMm };
                    continue;
                }
            }
            joined.Add(segment);
        }

        // If the first bar was reversed, its old finish-hook values become the start of the
        // result. If the second bar was reversed, its old start-hook values become the finish.
        var result = first with
        {
            Segments = joined,
            // Joining changes the authored outline, so the source shape recipe is dropped.
            ShapeRecipeId = null,
            SectionReference = first.SectionReference ?? second.SectionReference,
            StartHookDegrees = alignment.FirstReverse ? first.FinishHookDegrees : first.StartHookDegrees,
            FinishHookDegrees = alignment.SecondReverse ? second.StartHookDegrees : second.FinishHookDegrees,
            StartHookTailMm = alignment.FirstReverse ? first.FinishHookTailMm : first.StartHookTailMm,
            FinishHookTailMm = alignment.SecondReverse ? second.StartHookTailMm : second.FinishHookTailMm
        };
        result.Validate();
        // Reading the hooks again runs the same hook parsing on the joined segments before the
        // result is returned.
        BarEndHookEditor.Read(result);
        return result;
    }

    /// <summary>
    /// The arc direction is flipped because tracing the same arc from its other end turns the
    /// opposite way.
    /// </summary>
    internal static BarPathSegment Reverse(BarPathSegment segment) => segment with
    {
        StartMm = segment.EndMm,
        EndMm = segment.StartMm,
        CounterClockwise = segment.Kind == "arc" ? !segment.CounterClockwise : segment.CounterClockwise
    };
}
