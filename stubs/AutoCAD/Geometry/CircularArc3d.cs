// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

public sealed class CircularArc3d : IDisposable
{
    public CircularArc3d(Point3d center, Vector3d normal, double radius)
    {
        Center = center;
        Normal = normal;
        Radius = radius;
    }

    public Point3d Center { get; }

    public Vector3d Normal { get; }

    public double Radius { get; }

    public void Dispose()
    {
    }
}
