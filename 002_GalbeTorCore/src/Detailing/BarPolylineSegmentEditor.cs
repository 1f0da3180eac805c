/*
 * Changes the length of one segment of a point polyline by sliding its end point along the
 * segment's direction. Every later point moves by the same offset, so earlier points stay fixed
 * and later segments keep their lengths.
 */
using System.Linq;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public static class BarPolylineSegmentEditor
{
    public static IReadOnlyList<Point2> Resize(
        IReadOnlyList<Point2> points,
        int segmentIndex,
        double lengthMm)
    {
        ArgumentNullException.ThrowIfNull(points);
        BarPathMeasurements.PolylineLengthMm(points);
        // Valid indices run from 0 to Count - 2, one for each segment.
        if (segmentIndex < 0 || segmentIndex >= points.Count - 1)
            throw new ArgumentOutOfRangeException(nameof(segmentIndex));
        if (!double.IsFinite(lengthMm) || lengthMm < 0.001 || lengthMm > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(lengthMm));

        var start = points[segmentIndex];
        var end = points[segmentIndex + 1];
        var original = start.DistanceTo(end);
        // For example, a 200 mm segment resized to 250 mm gives scale 0.25, so the end moves a
        // quarter of the start-to-end vector.
        var scale = (lengthMm - original) / original;
        var dx = (end.X - start.X) * scale;
        var dy = (end.Y - start.Y) * scale;
        var result = points.ToArray();

        // Make the change local to the edited segment: translate every
        // subsequent control point by exactly the length change and leave
        // preceding segments untouched.
        for (int i = segmentIndex + 1; i < result.Length; i++)
            result[i] = new(result[i].X + dx, result[i].Y + dy);
        BarPathMeasurements.PolylineLengthMm(result);
        return result;
    }
}
