/*
 * Changes the length of one segment in a connected bar path and shifts every later segment so the
 * path stays joined. ResizeLength handles arcs by moving the end point around the arc's own
 * circle, and hands line segments to ResizeLine, which stretches along the line's direction. Both
 * check the input path, copy it, move all segments after the edited one by the end point's
 * displacement, and validate the result.
 */
using System.Linq;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Keeps a single-contour bar path continuous when the user changes one line
/// or arc segment length. Later segments are translated; circular geometry
/// remains exact, so the next segment keeps its own length.
/// </summary>
public static class BarPathSegmentEditor
{
    public static IReadOnlyList<BarPathSegment> ResizeLength(
        IReadOnlyList<BarPathSegment> path,
        int index,
        double lengthMm)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (index < 0 || index >= path.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        // Line segments are handed off before the length check because ResizeLine repeats the same
        // checks itself.
        if (path[index].Kind == BarPathSegment.KindLine)
            return ResizeLine(path, index, lengthMm);
        if (!double.IsFinite(lengthMm) || lengthMm < 0.001 || lengthMm > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(lengthMm));
        // Every segment must validate, and each must start within 0.00001 mm of where the previous
        // segment ends.
        for (int i = 0; i < path.Count; i++)
        {
            path[i].Validate();
            if (i > 0 && path[i - 1].EndMm.DistanceTo(path[i].StartMm) > 0.00001)
                throw new ArgumentException("Path contour is not closed.");
        }

        var source = path[index];
        // Any segment that is not a line is treated as an arc here, and its radius is the distance
        // from the center to the start point.
        var center = source.CenterMm!.Value;
        var radius = center.DistanceTo(source.StartMm);
        // A length that reaches the circumference, within 0.000001 mm, is rejected.
        if (lengthMm >= 2 * Math.PI * radius - 0.000001)
            throw new ArgumentException("Arc length must be less than one full circle.");
        double startAngle = Math.Atan2(source.StartMm.Y - center.Y, source.StartMm.X - center.X);
        // The sweep in radians is length divided by radius, positive for counter-clockwise: radius
        // 100 and length 157.08 give about +1.5708, a quarter turn, or -1.5708 when clockwise.
        double sweep = (source.CounterClockwise ? 1 : -1) * lengthMm / radius;
        double endAngle = startAngle + sweep;
        var newEnd = new Point2(
            center.X + radius * Math.Cos(endAngle),
            center.Y + radius * Math.Sin(endAngle));

        // The whole tail moves by the end point's displacement, so later segments keep their shape
        // and length.
        double dx = newEnd.X - source.EndMm.X;
        double dy = newEnd.Y - source.EndMm.Y;
        // The result is a new array, and the input list is left unchanged.
        var result = path.ToArray();
        result[index] = source with { EndMm = newEnd };
        // The next segment's start is set to newEnd itself rather than translated, so the joint
        // matches exactly; arc centers move with their endpoints, which keeps their radii.
        for (int i = index + 1; i < result.Length; i++)
        {
            var item = result[i];
            result[i] = item with
            {
                StartMm = i == index + 1 ? newEnd : Translate(item.StartMm, dx, dy),
                EndMm = Translate(item.EndMm, dx, dy),
                CenterMm = item.CenterMm is { } itemCenter ? Translate(itemCenter, dx, dy) : null
            };
        }
        foreach (var item in result)
            item.Validate();
        return result;
    }

    public static IReadOnlyList<BarPathSegment> ResizeLine(
        IReadOnlyList<BarPathSegment> path,
        int index,
        double lengthMm)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (index < 0 || index >= path.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        if (!double.IsFinite(lengthMm) || lengthMm < 0.001 || lengthMm > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(lengthMm));
        for (int i = 0; i < path.Count; i++)
        {
            path[i].Validate();
            if (i > 0 && path[i - 1].EndMm.DistanceTo(path[i].StartMm) > 0.00001)
                throw new ArgumentException("Path contour is not closed.");
        }

        var source = path[index];
        // This is reached only when ResizeLine is called directly on an arc.
        if (source.Kind != BarPathSegment.KindLine)
            throw new NotSupportedException("BIM-columnar: segment length resizing supports line segments only.");
        // scale is the relative length change: a line from (0,0) to (100,0) resized to 150 gives
        // scale 0.5, dx 50 and dy 0, so the end moves to (150,0) along the line's own direction.
        double scale = lengthMm / source.StartMm.DistanceTo(source.EndMm) - 1.0;
        double dx = (source.EndMm.X - source.StartMm.X) * scale;
        double dy = (source.EndMm.Y - source.StartMm.Y) * scale;
        var result = path.ToArray();
        result[index] = source with { EndMm = Translate(source.EndMm, dx, dy) };
        for (int i = index + 1; i < result.Length; i++)
        {
            var item = result[i];
            result[i] = item with
            {
                StartMm = Translate(item.StartMm, dx, dy),
                EndMm = Translate(item.EndMm, dx, dy),
                CenterMm = item.CenterMm is { } center ? Translate(center, dx, dy) : null
            };
        }

        foreach (var item in result)
            item.Validate();
        return result;
    }

    private static Point2 Translate(Point2 point, double dx, double dy)
        => new(point.X + dx, point.Y + dy);
}
