/*
 * Turns a closed lightweight polyline into 2D points scaled by unit. Each arc segment is replaced
 * with enough chords that each chord's sagitta is at most 0.5 scaled units. Input that is open,
 * has too few or too many vertices, lies off the elevation plane or would yield more than MaxCount
 * points is rejected with ArgumentException.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Localization;
using GalbeTor.Geometry;

namespace App.BlockOverrules;

internal static class PolylineApproximator
{
    private const int MaxCount = 2048;

    internal static Point2[] ApproximatePolyline(Polyline polyline, Matrix3d transform, double unit, double elevation = 0d)
    {
        if (!polyline.Closed || polyline.NumberOfVertices < 2 || polyline.NumberOfVertices > MaxCount)
        {
            throw new ArgumentException(Messages.IV());
        }

        var points = new List<Point2>();
        for (var index = 0; index < polyline.NumberOfVertices; index++)
        {
            var bulge = Math.Abs(polyline.GetBulgeAt(index));
            var segments = 1;
            if (bulge > 1e-10)
            {
                // The bulge is the tangent of a quarter of the included angle, so bulge 1 gives π.
                // With chord 1000 the radius is 500, one step subtends 2·acos(0.999) ≈ 0.0894 rad,
                // and π / 0.0894 ≈ 35.1 rounds up to 36 segments.
                var angle = 4d * Math.Atan(bulge);
                var radius = polyline.GetPoint3dAt(index).DistanceTo(polyline.GetPoint3dAt((index + 1) % polyline.NumberOfVertices))
                    * unit / (2d * Math.Sin(angle / 2d));
                // The clamp keeps acos defined when the radius is below 0.25.
                var count = Math.Ceiling(angle / (2d * Math.Acos(Math.Clamp(1d - 0.5 / radius, -1d, 1d))));
                if (!double.IsFinite(count) || count > MaxCount)
                {
                    throw new ArgumentException(Messages.Iv());
                }

                // Arcs get at least two chords, even when the formula gives one.
                segments = Math.Max(2, (int)count);
            }

            // A straight segment adds only its start vertex. The closing segment runs back to
            // vertex 0, so the first point is not repeated at the end.
            for (var step = 0; step < segments; step++)
            {
                var point = polyline.GetPointAtParameter(index + (double)step / segments).TransformBy(transform);
                // The elevation is checked after the transform, with a tolerance of 0.01 in scaled
                // units.
                if (Math.Abs(point.Z - elevation) * unit > 0.01)
                {
                    throw new ArgumentException(Messages.IW());
                }

                points.Add(new Point2(point.X * unit, point.Y * unit));
                if (points.Count > MaxCount)
                {
                    throw new ArgumentException(Messages.Iw());
                }
            }
        }

        return points.ToArray();
    }
}
