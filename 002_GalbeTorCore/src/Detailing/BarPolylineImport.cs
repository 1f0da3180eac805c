using System.Linq;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Converts backend-neutral OBJ polyline bulge records into the single-arc
/// path model. An OBJ bar arc remains one arc. Callers are responsible for
/// vertex defaults and for translating record failures into exact-line diagnostics.
/// </summary>
public static class BarPolylineImport
{
    /// <param name="vertices">Open path: at least 2 and at most 10,001 vertices
    /// (10,000 segments). Each adjacent pair becomes one run (bulge ≈ 0) or one
    /// arc (bulge ≠ 0). Non-finite coordinates or bulges and a segment shorter
    /// than 1e-6 mm are rejected.</param>
    public static IReadOnlyList<BarPathSegment> Read(
        IReadOnlyList<BarPolylineBulgeGeometry.Vertex> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        int vertexCount = vertices.Count;
        // 10,001 vertices allow at most 10,000 segments, since each adjacent pair forms one
        // segment.
        if (vertexCount is < 2 or > 10001)
            throw new ArgumentException("The path must contain 2 to 10,001 vertices (10,000 segments).");
        var result = new List<BarPathSegment>();
        for (int i = 0; i < vertices.Count - 1; i++)
        {
            var a = vertices[i];
            var b = vertices[i + 1];
            double deltaX = b.PositionMm.X - a.PositionMm.X;
            double deltaY = b.PositionMm.Y - a.PositionMm.Y;
            // Only the bulge on the start vertex is checked, because the bulge on the final vertex
            // is never read.
            if (!double.IsFinite(a.PositionMm.X) || !double.IsFinite(a.PositionMm.Y)
                || !double.IsFinite(b.PositionMm.X) || !double.IsFinite(b.PositionMm.Y)
                || !double.IsFinite(a.Bulge) || a.PositionMm.DistanceTo(b.PositionMm) < 0.000001)
                throw new ArgumentException("BIM-columnar: invalid OBJ bulge record.");
            Point2? center = null;
            // Bulges of 1e-10 or less count as straight, which avoids dividing by almost zero
            // below.
            if (Math.Abs(a.Bulge) > 1e-10)
            {
                // The centre lies on the chord's perpendicular bisector, at a distance of (1 -
                // b²)/(4b) chord lengths. For example, b = 1 gives 0, the midpoint of a
                // semicircle.
                double offset = (1.0 - a.Bulge * a.Bulge) / (4 * a.Bulge);
                center = new Point2(
                    (a.PositionMm.X + b.PositionMm.X) / 2 - deltaY * offset,
                    (a.PositionMm.Y + b.PositionMm.Y) / 2 + deltaX * offset);
            }
            var segment = new BarPathSegment
            {
                Kind = center is null ? BarPathSegment.KindLine : BarPathSegment.KindArc,
                StartMm = a.PositionMm,
                EndMm = b.PositionMm,
                CenterMm = center,
                CounterClockwise = a.Bulge > 0,
            };
            segment.Validate();
            result.Add(segment);
        }
        return result;
    }

    public static void ValidateRadii(
        IReadOnlyList<BarPathSegment> segments,
        double diameterMm)
    {
        // The centreline radius equals half the mandrel diameter plus half the bar diameter, so
        // the limit sits at the bar's axis. For example, a 40 mm mandrel with a 10 mm bar needs 25
        // mm.
        double minimum =
            (RegulationRules.Current.MandrelDiameterMm(diameterMm) + diameterMm) / 2;
        foreach (var segment in segments.Where(s => s.Kind == BarPathSegment.KindArc))
            if (segment.CenterMm!.Value.DistanceTo(segment.StartMm) < minimum - 1e-06)
                throw new ArgumentException($"BIM-columnar: diameter {diameterMm:0.#} mm needs a centerline radius of at least {minimum:0.#} mm.");
    }
}
