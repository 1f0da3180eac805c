using GalbeTor.Geometry;

namespace GalbeTor.Core.Persistence;

/// <summary>An open polyline path of at least two finite, distinct consecutive vertices.</summary>
public sealed record BarPath
{
    public IReadOnlyList<Point2> VerticesMm { get; }

    public BarPath(IReadOnlyList<Point2> verticesMm)
    {
        // Null or fewer than two vertices fail; a single point is not a path.
        if (verticesMm is null || verticesMm.Count < 2) throw new ArgumentException("Bar shape requires an open path with at least two vertices.");
        // Finiteness is checked first, so the distances below never see NaN or infinity.
        if (verticesMm.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))) throw new ArgumentException("Bar vertices must be finite.");
        for (int i = 1; i < verticesMm.Count; i++)
            if (verticesMm[i - 1].DistanceTo(verticesMm[i]) <= 0.0) throw new ArgumentException("Zero-length bar segments are not allowed.");
        // Copied, so later changes to the caller's list do not reach the path.
        VerticesMm = verticesMm.ToArray();
    }
}
