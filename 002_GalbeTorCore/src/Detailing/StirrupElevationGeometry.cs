/*
 * Turns a validated transverse stirrup document into elevation line pairs by delegating to its
 * distribution.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;
public static class StirrupElevationGeometry
{
    public static IReadOnlyList<(Point2 From, Point2 To)> Lines(BarCurveDocument source)
    {
        source.Validate();
        var d = source.Distribution;
        if (d is null || source.ReinforcementRole != BarCurveDocument.TransverseRole || source.StirrupShape is null)
            throw new ArgumentException("A one-layer beam stirrup elevation requires its role, shape and distribution.");
        // A missing nominal cover is passed as 0 mm rather than rejected.
        return d.Lines(source.StirrupShape.HeightMm, source.NominalCoverMm ?? 0);
    }
}
