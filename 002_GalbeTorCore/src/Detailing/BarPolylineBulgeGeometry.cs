using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Exact inverse of <see cref="BarPolylineImport.Read"/> for the single-arc
/// path model. Runs are exported as zero-bulge vertices. A circular
/// arc is exported from its exact center: for counter-clockwise arcs,
/// bulge = (1 - cos(sweep/2)) / sin(sweep/2); for clockwise arcs the same
/// expression is negated. The final path vertex has zero bulge.
/// </summary>
public static class BarPolylineBulgeGeometry
{
    public readonly record struct Vertex(Point2 PositionMm, double Bulge);

    public static IReadOnlyList<Vertex> Convert(BarCurveDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        document.Validate();
        var result = new List<Vertex>(document.Segments.Count + 1);
        foreach (var segment in document.Segments)
        {
            double bulge = 0;
            if (segment.Kind == BarPathSegment.KindArc)
            {
                var center = segment.CenterMm!.Value;
                double startAngle = Math.Atan2(
                    segment.StartMm.Y - center.Y,
                    segment.StartMm.X - center.X);
                double endAngle = Math.Atan2(
                    segment.EndMm.Y - center.Y,
                    segment.EndMm.X - center.X);
                // Atan2 gives angles in (-π, π], so the raw difference has to be wrapped into the
                // arc's own direction.
                double sweep = endAngle - startAngle;
                // Normalise in the arc direction so valid paths such as
                // clockwise -180 degrees are not rejected as counter-clockwise
                // antiparallel endpoints. Coincident endpoints become a full circle.
                if (segment.CounterClockwise)
                    while (sweep <= 0) sweep += 2 * Math.PI;
                else
                    while (sweep >= 0) sweep -= 2 * Math.PI;
                // A full or near-full sweep has coincident endpoints, and a bulge pair cannot
                // represent it.
                if (Math.Abs(sweep) >= 2 * Math.PI - 1e-10)
                    throw new NotSupportedException("BIM-columnar: full-circle bar arcs cannot be expressed by a closed OBJ polyline.");
                // tan(sweep/4) equals the summary's (1 - cos(sweep/2)) / sin(sweep/2) and keeps
                // the sign of the sweep. For example, a counter-clockwise semicircle (π) gives 1
                // and a clockwise one gives -1.
                bulge = Math.Tan(sweep / 4);
                if (!double.IsFinite(bulge))
                    throw new ArgumentException("Bar arc bulge is not finite.");
            }
            result.Add(new Vertex(segment.StartMm, bulge));
        }
        // The closing vertex only marks where the last segment ends, so its bulge is zero.
        result.Add(new Vertex(
            document.Segments[^1].EndMm,
            0));
        return result;
    }

    public static void ValidateAgainst(
        BarCurveDocument document,
        IReadOnlyList<Vertex> vertices,
        double toleranceMm = 0.01)
    {
        // Convert runs first, so an invalid document fails before the vertices are checked.
        var expected = Convert(document);
        ArgumentNullException.ThrowIfNull(vertices);
        if (!double.IsFinite(toleranceMm) || toleranceMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(toleranceMm));
        if (vertices.Count != expected.Count)
            throw new InvalidOperationException("BIM-columnar: OBJ bar bulge vertex count does not match the model path.");
        for (int i = 0; i < expected.Count; i++)
        {
            var actual = vertices[i];
            if (!double.IsFinite(actual.PositionMm.X) || !double.IsFinite(actual.PositionMm.Y)
                || !double.IsFinite(actual.Bulge)
                || actual.PositionMm.DistanceTo(expected[i].PositionMm) > toleranceMm
                || Math.Abs(actual.Bulge - expected[i].Bulge) > 0.00000001)
            {
                throw new InvalidOperationException("BIM-columnar: OBJ bar bulge vertex disagrees with the v2.6.4 BIM path.");
            }
        }
    }
}
