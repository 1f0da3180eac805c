/*
 * Supplies the geometry behind contour grips. It computes the bulge of an arc given by three
 * points, and it moves either one vertex or both ends of an edge by an offset, returning a new
 * vertex array.
 */
namespace GalbeTor.Core.Detailing;

public static class SlabContourGripGeometry
{
    /// <summary>Bulge of the contour arc for start, an interior via point on the arc, and end.</summary>
    public static double ArcBulge(Geometry.Point2 start, Geometry.Point2 via, Geometry.Point2 end)
    {
        var arc = BarThreePointArc.Create(start, via, end);
        var c = arc.CenterMm!.Value;
        // Delta is the raw angle from start to end around the center. The loops bring it into (0,
        // 2π] for counterclockwise arcs or [-2π, 0) for clockwise ones, so a raw -π/2 on a
        // counterclockwise arc becomes 3π/2.
        var delta = Math.Atan2(end.Y - c.Y, end.X - c.X) - Math.Atan2(start.Y - c.Y, start.X - c.X);
        if (arc.CounterClockwise)
            while (delta <= 0) delta += 2 * Math.PI;
        else
            while (delta >= 0) delta -= 2 * Math.PI;
        // The bulge is tan of a quarter of the sweep, so a counterclockwise half circle (delta π)
        // gives 1, and its sign follows the direction.
        var bulge = Math.Tan(delta / 4);
        if (!double.IsFinite(bulge)) throw new ArgumentException("Касательная не определена");
        return bulge;
    }

    /// <summary>Moves vertex index-1 (for index &lt;= N) or both ends of edge index-N-1 (for index &gt; N).</summary>
    public static Geometry.Point2[] Move(IReadOnlyList<Geometry.Point2> vertices, int index, Geometry.Point2 offset)
    {
        // Grip indices run from 1 to 2N, where the first N are vertex grips and the next N are
        // edge grips. The contour must have between 2 and 2048 points.
        if (vertices.Count < 2 || vertices.Count > 2048 || index < 1 || index > 2 * vertices.Count ||
            !double.IsFinite(offset.X) || !double.IsFinite(offset.Y))
            throw new ArgumentException("Недопустимый захват контура");
        // Vertices are shifted in a copy, so the caller's list is left unchanged.
        var result = vertices.ToArray();
        if (index <= vertices.Count)
        {
            Shift(index - 1);
        }
        else
        {
            // For example, with N=4, index 6 is edge 1 and moves vertices 1 and 2. Index 8 is edge
            // 3 and moves vertices 3 and 0 by wrapping.
            var edge = index - vertices.Count - 1;
            Shift(edge);
            Shift((edge + 1) % vertices.Count);
        }
        // Any pair of neighbouring vertices closer than 1e-3, including last-to-first, rejects the
        // move.
        if (result.Where((p, i) => p.DistanceTo(result[(i + 1) % result.Length]) < 1e-3).Any())
            throw new ArgumentException("Повторяющаяся точка контура");
        return result;

        void Shift(int i) => result[i] = new Geometry.Point2(result[i].X + offset.X, result[i].Y + offset.Y);
    }
}
