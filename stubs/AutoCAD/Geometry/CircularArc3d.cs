// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

public sealed class CircularArc3d : IDisposable
{
    internal CircularArc3d(Point3d center)
    {
        Center = center;
    }

    public Point3d Center { get; }

    public void Dispose()
    {
    }
}
