/*
 * Projects slab-bar paths into the plan view and checks slab depth against the bar's bend
 * envelope. RequiredThicknessMm measures how far the sampled template spreads across the base
 * segment's normal, and ValidateDepth compares that figure with the slab thickness when the bend
 * plane is vertical. For vertical-bend placements, Points flattens every sample onto the base
 * segment's line and Path reduces those samples to one straight segment; other placements pass
 * through unchanged. Every method finds the base segment through
 * SlabBarRepresentative.BaseSegmentIndex on the template, so a path passed in must keep the
 * template's segment order.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Shared projection of existing 3D slab-bar paths into the plan view.</summary>
public static class SlabBarPlanProjection
{
    /// <summary>Required local thickness for the template with its maximum physical layer offset.</summary>
    public static double RequiredThicknessMm(SlabRebarDocument model)
    {
        // SourcePlacement must be non-null here; ValidateDepth calls this method only after
        // checking it.
        var source = model.SourcePlacement!;
        var template = source.Template;
        var baseIndex = SlabBarRepresentative.BaseSegmentIndex(template);
        var baseSegment = template.Segments[baseIndex];
        var length = baseSegment.StartMm.DistanceTo(baseSegment.EndMm);
        // (vx, vy) is the unit left normal of the base segment, so each sample's value is its
        // signed distance from the base axis, and max minus min is the bend depth whichever side
        // the bar bends to.
        var vx = -(baseSegment.EndMm.Y - baseSegment.StartMm.Y) / length;
        var vy = (baseSegment.EndMm.X - baseSegment.StartMm.X) / length;
        var normal = SlabBarSourcePlacement.Sample(template, 0.05)
            .Select(p => (p.X - baseSegment.StartMm.X) * vx + (p.Y - baseSegment.StartMm.Y) * vy)
            .ToArray();
        var arcAllowance = template.Segments.Any(s => s.Kind == BarPathSegment.Arc) ? 0.1 : 0.0;
        // Example: samples spanning -20 to 180 along the normal, with no arcs, a 12 mm bar, 25 mm
        // cover and no layer offset, give 200 + 12 + 50 = 262 mm.
        return normal.Max() - normal.Min() + arcAllowance + template.DiameterMm +
               2 * model.CoverMm + source.LayerOffsetMm;
    }

    /// <summary>Reject a slab thickness that cannot contain the authored 3D bend envelope.</summary>
    public static void ValidateDepth(SlabRebarDocument model)
    {
        // Placements without a vertical bend plane are not checked at all.
        if (model.SourcePlacement is not { VerticalBendPlane: true })
        {
            return;
        }

        var required = RequiredThicknessMm(model);
        // The unit only labels the message: a DrawingUnitMm of 10 reads as cm, 1000 as m, and
        // anything else as mm.
        var unit = model.DrawingUnitMm == 10.0 ? "cm"
                   : model.DrawingUnitMm == 1000.0 ? "m"
                   : "mm";
        // The 1e-6 tolerance lets a thickness exactly equal to the requirement pass despite
        // rounding.
        if (model.ThicknessMm + 1e-6 < required)
            {
                throw new ArgumentException(
                    $"Slab thickness {model.ThicknessMm / model.DrawingUnitMm:0.###} is shorter than the 3D bend envelope {required / model.DrawingUnitMm:0.###} {unit}; the curve cannot fit inside the slab.");
            }
    }

    /// <summary>Return plan points by preserving the source 3D coordinates.</summary>
    public static IReadOnlyList<Point2> Points(
        SlabBarSourcePlacement source, IReadOnlyList<BarPathSegment> path)
    {
        // Sampling keeps the template's other properties but swaps in the given path segments.
        var points = SlabBarSourcePlacement.Sample(source.Template with { Segments = path }, 0.05);
        if (!source.VerticalBendPlane)
            {
                return points;
            }

        // The index is taken from the template but is used on the passed path.
        var baseIndex = SlabBarRepresentative.BaseSegmentIndex(source.Template);
        var body = path[baseIndex];
        var length = body.StartMm.DistanceTo(body.EndMm);
        var u = new Point2((body.EndMm.X - body.StartMm.X) / length,
                           (body.EndMm.Y - body.StartMm.Y) / length);
        return points.Select(
                     p =>
                     {
                         // Each sample is replaced by its foot on the base line: with body
                         // (0,0)-(100,0), the sample (30,40) projects to 30 and becomes (30,0), so
                         // vertical bends collapse onto the bar axis.
                         var projection = (p.X - body.StartMm.X) * u.X + (p.Y - body.StartMm.Y) * u.Y;
                         return new Point2(body.StartMm.X + projection * u.X,
                                           body.StartMm.Y + projection * u.Y);
                     })
                    .ToArray();
    }

    /// <summary>Plan drawing and picking use the source 3D axis without adding hooks or changing dimensions.</summary>
    public static IReadOnlyList<BarPathSegment> Path(
        SlabBarSourcePlacement source, IReadOnlyList<BarPathSegment> path)
    {
        if (!source.VerticalBendPlane)
            {
                return path;
            }

        var projected = Points(source, path);
        var body = path[SlabBarRepresentative.BaseSegmentIndex(source.Template)];
        var length = body.StartMm.DistanceTo(body.EndMm);
        // Sorting by position along the body puts the two extreme projected points first and last;
        // dividing by length only scales the sort key.
        var ordered = projected
                      .OrderBy(p => (((p.X - body.StartMm.X) * (body.EndMm.X - body.StartMm.X)) +
                                     ((p.Y - body.StartMm.Y) * (body.EndMm.Y - body.StartMm.Y))) /
                                    length)
                      .ToArray();
        // The result is one Line running from the lowest to the highest projected position, so
        // hooks and bends add no segments in plan.
        return [
            new BarPathSegment {
                Kind = BarPathSegment.Line,
                StartMm = ordered[0],
                EndMm = ordered[^1],
            },
        ];
    }
}
