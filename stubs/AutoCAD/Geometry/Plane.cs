// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A plane through a point; the stand-in's own, for the axes of a normal.</summary>
internal sealed class Plane
{
    internal Plane(Point3d origin, Vector3d normal)
    {
        PointOnPlane = origin;
        Normal = normal / normal.Length;
    }

    internal Point3d PointOnPlane { get; }

    internal Vector3d Normal { get; }

    /// <summary>The plane's axes: X by the arbitrary-axis rule on the normal, Y = Z x X.</summary>
    internal (Vector3d X, Vector3d Y, Vector3d Z) Axes()
    {
        var z = Normal;
        var x = Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(z) : Vector3d.ZAxis.CrossProduct(z);
        x /= x.Length;
        return (x, z.CrossProduct(x), z);
    }
}
