/*
 * Builds the anchor mark for a bar-mark leader, aimed from the anchor towards the knee and sized
 * as text height times tick length factor.
 */
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public sealed record MarkAnchorSymbol(string Kind, IReadOnlyList<Point2> Points, double RadiusMm = 0)
{
    public static MarkAnchorSymbol? Create(Point2 anchor, Point2 knee, BarMarkStyle style)
    {
        style.Validate();
        if (new[] { anchor.X, anchor.Y, knee.X, knee.Y }.Any(v => !double.IsFinite(v))) throw new ArgumentException("mark symbol requires finite coordinates");
        double size = style.TextHeightMm * style.TickLengthFactor;
        if (style.AnchorSymbol == OverallDimensionStyle.AnchorNone || size <= 0) return null;
        // If anchor and knee coincide, the direction falls back to (0, 1); P measures across along
        // the counterclockwise normal.
        double length = anchor.DistanceTo(knee), ux = length > 1e-9 ? (knee.X - anchor.X) / length : 0, uy = length > 1e-9 ? (knee.Y - anchor.Y) / length : 1;
        Point2 P(double along, double across) => new(anchor.X + ux * along - uy * across, anchor.Y + uy * along + ux * across);
        // A dot has radius size / 2; an arrow has its barbs size towards the knee and ±0.3 size
        // across; any other kind becomes a slash of length size.
        return style.AnchorSymbol == OverallDimensionStyle.AnchorDot ? new(OverallDimensionStyle.AnchorDot, new[] { anchor }, size / 2)
            : style.AnchorSymbol == OverallDimensionStyle.AnchorArrow ? new(OverallDimensionStyle.AnchorArrow, new[] { anchor, P(size, size * .3), P(size, -size * .3) })
            : new(OverallDimensionStyle.AnchorSlash, new[] { P(0, -size / 2), P(0, size / 2) });
    }
}
