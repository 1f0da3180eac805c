/*
 * Builds the drawing geometry for a section cut line from a polyline path. The path is validated
 * first, then each end that the options show gets an arrowhead triangle, a label position and a
 * text angle. The start end is built from the first segment and the end from the last. Options and
 * style are validated before any geometry is computed.
 */
namespace GalbeTor.Core.Detailing;

using GalbeTor.Geometry;

public sealed record SectionCalloutEnd(Point2 Tip, Point2 BaseLeft, Point2 BaseRight, Point2 LabelPosition, double TextAngle);

public sealed record SectionCalloutLayout(System.Collections.Generic.IReadOnlyList<Point2> Path, SectionCalloutEnd? Start, SectionCalloutEnd? End)
{
    public static SectionCalloutLayout Create(System.Collections.Generic.IEnumerable<Point2> path,
        SectionCalloutOptions options, SectionCalloutStyle style)
    {
        options.Validate(); style.Validate();
        // Reading at most one point past the limit lets an over-long or endless sequence be
        // rejected without enumerating all of it.
        var points = path.Take(1001).ToArray();
        if (points.Length is < 2 or > 1000 || points.Any(v => !double.IsFinite(v.X) || !double.IsFinite(v.Y))) throw new ArgumentException("callout path needs 2..1000 finite points");
        // Rejecting near-coincident neighbours also keeps the segment length used as a divisor in
        // Build well above zero.
        for (var index = 1; index < points.Length; index++) if (points[index].DistanceTo(points[index - 1]) < 1e-6) throw new ArgumentException("callout path points must be distinct");
        SectionCalloutEnd? Build(Point2 point, Point2 from, Point2 to, bool reverse, bool start)
        {
            var length = from.DistanceTo(to); var ux = (to.X - from.X) / length; var uy = (to.Y - from.Y) / length;
            var direction = reverse ? -1 : 1;
            // The arrow points along the segment's unit direction rotated by +90 degrees: a path
            // along +X gives (0, 1), and reversing gives (0, -1).
            var perpX = -uy * direction; var perpY = ux * direction;
            var arrow = style.ArrowSizeMm;
            var tip = new Point2(point.X + perpX * arrow, point.Y + perpY * arrow);
            // The base corners sit on the path, 0.45 arrow sizes to either side of the point, so
            // the base is 0.9 arrow sizes wide.
            var left = new Point2(point.X + ux * arrow * .45, point.Y + uy * arrow * .45);
            var right = new Point2(point.X - ux * arrow * .45, point.Y - uy * arrow * .45);
            // Label next to the end, offset along the path (not the
            // arrowhead) so it does not overlap the head; alignment is opt-in.
            var along = (start ? -1 : 1) * style.TextHeightMm * 1.1;
            var label = new Point2(point.X + ux * along + perpX * arrow * .5,
                point.Y + uy * along + perpY * arrow * .5);
            var textAngle = options.AlignEndText ? Math.Atan2(uy, ux) : 0;
            // The angle is folded into [-pi/2, pi/2] so text never reads upside down; a segment
            // running along -X gives pi, which folds to 0.
            if (textAngle > Math.PI / 2) textAngle -= Math.PI;
            if (textAngle < -Math.PI / 2) textAngle += Math.PI;
            return new SectionCalloutEnd(tip, left, right, label, textAngle);
        }
        return new SectionCalloutLayout(
            System.Array.AsReadOnly(points),
            options.ShowStart ? Build(points[0], points[0], points[1], options.ReverseStart, true) : null,
            options.ShowEnd ? Build(points[^1], points[^2], points[^1], options.ReverseEnd, false) : null);
    }
}
