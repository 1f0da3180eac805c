/*
 * Chooses which distributed slab-bar row stands for the source placement and turns plan grip drags
 * into edits of that placement. Members picks the station row nearest RepresentativeFraction along
 * the usable length, and LineGrips puts start, middle and end grips on the base segment of the
 * longest member in that row. EditGrip sends the middle grip to Move, which snaps the drag to a
 * neighbouring station and stores that station's fraction; end grips change either the trim values
 * or the template's base segment, depending on PlacementMode. Each edit returns a new document
 * built with `with`, leaving the input document unchanged.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Select the longest revision-model geometry and expose ObjectARX-style grip projection.</summary>
public static class SlabBarRepresentative
{
    /// <summary>All union-projected members represented by the curve selection.</summary>
    public static IReadOnlyList<SlabRebarMember> Members(
        SlabRebarDocument model, SlabRebarLayout layout)
    {
        var source = model.SourcePlacement;
        if (source is null || layout.Members.Count == 0)
            {
                return [];
            }

        // Members sharing a station form one row; Key is an index into StationsMm.
        var rows = layout.Members.GroupBy(m => m.Station).OrderBy(g => g.Key).ToArray();
        var fraction = source.RepresentativeFraction ?? 0.5;
        var stations = source.Layout.StationsMm();
        // Example: start offset 50, usable length 900 and the default fraction 0.5 give a wanted
        // position of 500.
        var wanted = source.Layout.StartOffsetMm + source.Layout.UsableLengthMm * fraction;
        // The nearest station wins, and a tie goes to the lower index; with stations 50, 350, 650
        // and 950 and a wanted position of 500, row 1 (at 350) is chosen. Every member of that row
        // is returned.
        return rows.OrderBy(row => Math.Abs(stations[row.Key] - wanted)).ThenBy(row => row.Key).First().
                    ToArray();
    }

    /// <summary>Projected selections see all union members; candidate/full preview keeps template geometry.</summary>
    public static IReadOnlyList<SlabRebarMember> DisplayMembers(
        SlabRebarDocument model, SlabRebarLayout layout, SlabRebarDisplayStyle style)
    {
        if (model.SourcePlacement is null)
            {
                return style.DisplayMembers(layout);
            }

        var selected = Members(model, layout);
        // FullPath shows only the selected row; other modes add that row to the style's members,
        // and DistinctBy keeps the style's copy when a slot appears in both.
        return style.Mode == SlabRebarDisplayStyle.FullPath
            ? selected
            : style.DisplayMembers(layout)
              .Concat(selected)
              .DistinctBy(m => m.Slot)
              .ToArray();
    }

    /// <summary>Plan drawing and picking share the dimension-free projected path.</summary>
    public static IReadOnlyList<BarPathSegment> DisplayPath(
        SlabBarSourcePlacement source, SlabRebarMember member, bool representative)
    {
        // Representative members keep their full path; the others are flattened through the plan
        // projection.
        return representative
            ? member.Path
            : SlabBarPlanProjection.Path(source, member.Path);
    }

    /// <summary>Plan grip editing also stays in the existing 3D geometry.</summary>
    public static IReadOnlyList<Point2> DisplayPoints(
        SlabBarSourcePlacement source, SlabRebarMember member, bool representative)
    {
        return representative
            ? SlabBarSourcePlacement.Sample(source.Template with { Segments = member.Path }, 0.05)
            : SlabBarPlanProjection.Points(source, member.Path);
    }

    /// <summary>Three logical curve grips, matching ObjectARX line grips.</summary>
    public static Point2[] LineGrips(SlabRebarDocument model, SlabRebarLayout layout)
    {
        // At least one selected member is required; among members sharing the row, the longest
        // supplies the grips.
        var representative = Members(model, layout).OrderByDescending(m => m.LengthMm).First();
        // The index comes from the template but is used on the member's path, so both must have
        // the same segment order.
        var index = BaseSegmentIndex(model.SourcePlacement!.Template);
        var body = representative.Path[index];
        return [
            body.StartMm,
            new Point2((body.StartMm.X + body.EndMm.X) / 2.0,
                       (body.StartMm.Y + body.EndMm.Y) / 2.0),
            body.EndMm,
        ];
    }

    /// <summary>Legacy callers use the central grip.</summary>
    public static Point2 GripPoint(SlabRebarDocument model, SlabRebarLayout layout) =>
        LineGrips(model, layout)[1];

    internal static int BaseSegmentIndex(BarCurveDocument source)
    {
        // The base segment is the longest Line in the hook editor's body part, so end hooks and
        // arcs can never be chosen.
        var body = BarEndHookEditor.Read(source)
                                   .Body.Where(s => s.Kind == BarPathSegment.Line)
                                   .OrderByDescending(s => s.StartMm.DistanceTo(s.EndMm))
                                   .First();
        // The position is found by equality in the template's full segment list.
        return source.Segments.ToList().IndexOf(body);
    }

    internal static BarPathSegment[] ShiftBaseSegment(
        IReadOnlyList<BarPathSegment> path, int index, double startInset, double endInset)
    {
        var baseSegment = path[index];
        var length = baseSegment.StartMm.DistanceTo(baseSegment.EndMm);
        // Rejects edits that would leave less than 1.0 of base length; negative insets lengthen
        // the segment instead.
        if (length - startInset - endInset < 1.0)
        {
            throw new ArgumentException(
                "Curve edit would shorten the representative slot below one drawing millimeter.");
        }

        var u = new Point2((baseSegment.EndMm.X - baseSegment.StartMm.X) / length,
                           (baseSegment.EndMm.Y - baseSegment.StartMm.Y) / length);
        Point2 Move(Point2 point, double distance) => new(point.X + u.X * distance, point.Y + u.Y * distance);
        return path.Select((s, i) =>
        {
            // Segments before the base move with its start, and segments after it move with its
            // end, so the joints stay connected.
            if (i < index)
            {
                return s with
                {
                    StartMm = Move(s.StartMm, startInset),
                    EndMm = Move(s.EndMm, startInset),
                    CenterMm = s.CenterMm is { } c ? Move(c, startInset) : null,
                };
            }

            if (i > index)
            {
                return s with
                {
                    StartMm = Move(s.StartMm, -endInset),
                    EndMm = Move(s.EndMm, -endInset),
                    CenterMm = s.CenterMm is { } c ? Move(c, -endInset) : null,
                };
            }

            // Example: base (0,0)-(1000,0) with startInset 100 and endInset -50 becomes
            // (100,0)-(1050,0); earlier segments shift by +100 in x and later ones by +50.
            return s with
            {
                StartMm = new Point2(baseSegment.StartMm.X + u.X * startInset,
                                     baseSegment.StartMm.Y + u.Y * startInset),
                EndMm = new Point2(baseSegment.EndMm.X - u.X * endInset,
                                   baseSegment.EndMm.Y - u.Y * endInset),
            };
        }).ToArray();
    }

    /// <summary>Edit the curve grips; scalar trimming is only recorded as ObjectARX lengthening state.</summary>
    public static SlabRebarDocument EditGrip(
        SlabRebarDocument model, SlabRebarLayout layout, int grip, Point2 offsetMm)
    {
        // The middle grip moves the whole bar to another station instead of changing its length;
        // Move does its own finiteness check.
        if (grip == 1)
        {
            return Move(model, layout, offsetMm);
        }

        if ((grip != 0 && grip != 2) || !double.IsFinite(offsetMm.X) || !double.IsFinite(offsetMm.Y))
        {
            throw new ArgumentException("Grip is outside the curve or offset is invalid.");
        }

        var source = model.SourcePlacement!;
        var grips = LineGrips(model, layout);
        var length = grips[0].DistanceTo(grips[2]);
        // along is the drag projected onto the grip axis, positive toward the end grip.
        var along = ((grips[2].X - grips[0].X) * offsetMm.X + (grips[2].Y - grips[0].Y) * offsetMm.Y) / length;
        // In scalar-trim mode only the trims change, each clamped at zero: dragging the end grip
        // 30 outward lowers EndTrimMm by 30, down to no less than 0.
        if (source.PlacementMode == SlabBarSourcePlacement.ScalarTrim)
        {
            source = source with
            {
                StartTrimMm = grip == 0 ? Math.Max(0.0, source.StartTrimMm + along) : source.StartTrimMm,
                EndTrimMm = grip == 2 ? Math.Max(0.0, source.EndTrimMm - along) : source.EndTrimMm,
            };
        } else
        {
            var index = BaseSegmentIndex(source.Template);
            var path = ShiftBaseSegment(
                           source.Template.Segments, index, grip == 0 ? along : 0, grip == 2 ? -along : 0);
            source = source with { Template = source.Template with { Segments = path } };
        }

        return model with { SourcePlacement = source };
    }

    /// <summary>Adapt a plan-grip offset to a selected revision-model slot.</summary>
    public static SlabRebarDocument Move(
        SlabRebarDocument model, SlabRebarLayout layout, Point2 offsetMm)
    {
        if (!double.IsFinite(offsetMm.X) || !double.IsFinite(offsetMm.Y))
        {
            throw new ArgumentException("Grip offset must be finite.");
        }

        var source = model.SourcePlacement ??
                     throw new ArgumentException(
                         "Scalar start/end trim is not a full model placement; use the representative 3D bar.");
        var distribution = source.Layout;
        // Only the first member of the selected row is used, to read its station.
        var member = Members(model, layout)[0];
        var stations = distribution.StationsMm();
        // The drag is projected onto the distribution direction, dividing by LengthMm, to get the
        // distance along it.
        var along = (offsetMm.X * (distribution.EndMm.X - distribution.StartMm.X) +
                     offsetMm.Y * (distribution.EndMm.Y - distribution.StartMm.Y)) /
                    distribution.LengthMm;
        var wanted = stations[member.Station] + along;
        var nearest = layout.Members.Select(m => m.Station)
                      .Distinct()
                      .OrderBy(i => Math.Abs(stations[i] - wanted))
                      .ThenBy(i => i)
                      .First();
        // Example: stations 50, 350, 650 and 950, a current station at 350 and a 200 mm drag give
        // 550, which snaps to 650; the fraction is (650-50)/900 ≈ 0.667 and is clamped to [0, 1].
        var fraction = Math.Clamp(
            (stations[nearest] - distribution.StartOffsetMm) / distribution.UsableLengthMm, 0.0, 1.0);
        // Members reads this fraction on the next call, so the selection follows the snapped
        // station.
        return model with { SourcePlacement = source with { RepresentativeFraction = fraction } };
    }
}
