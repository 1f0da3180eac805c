/*
 * Lengthens the first or last segment of a bar path along its own direction. The result is a new
 * array in which only that one segment is replaced. Only a straight end of nonzero length can be
 * extended.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Straight-bar continuation is a local graph operation: it inspects the bar's endpoints,
/// not the profile geometry.  Extending one end never moves the other endpoint or bend/hook
/// anchors.
/// </summary>
public static class BarStraightContinuation
{
    public static IReadOnlyList<BarPathSegment> Extend(
        IReadOnlyList<BarPathSegment> path,
        bool start,
        double lengthMm)
    {
        ArgumentNullException.ThrowIfNull(path);
        // An empty path, or a length that is NaN, infinite or not positive, is rejected.
        if (path.Count == 0 || !double.IsFinite(lengthMm) || lengthMm <= 0)
        {
            throw new ArgumentException("A continuation requires an existing path and positive length.");
        }
        // For a single-segment path, the start and the end both select the same segment.
        var index = start ? 0 : path.Count - 1;
        var segment = path[index];
        segment.Validate();
        if (segment.Kind != BarPathSegmentKind.Line)
        {
            throw new ArgumentException("Only a free straight bar end can be extended.");
        }
        var length = segment.StartMm.DistanceTo(segment.EndMm);
        if (length <= 1e-8)
        {
            throw new ArgumentException("A zero-length straight bar cannot define a continuation direction.");
        }
        // This is the segment's unit direction from start to end, scaled by lengthMm. For example,
        // (0,0)→(200,0) extended by 50 gives dx = 50. The end then moves to (250,0), or the start
        // moves to (-50,0).
        var dx = (segment.EndMm.X - segment.StartMm.X) / length * lengthMm;
        var dy = (segment.EndMm.Y - segment.StartMm.Y) / length * lengthMm;
        // Copying keeps the caller's list unchanged.
        var result = path.ToArray();
        result[index] = start
            ? segment with { StartMm = new Point2(segment.StartMm.X - dx, segment.StartMm.Y - dy) }
            : segment with { EndMm = new Point2(segment.EndMm.X + dx, segment.EndMm.Y + dy) };
        return result;
    }
}
