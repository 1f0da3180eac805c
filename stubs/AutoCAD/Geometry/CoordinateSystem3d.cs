// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

public readonly struct CoordinateSystem3d
{
    internal CoordinateSystem3d(Vector3d xAxis)
    {
        Xaxis = xAxis;
    }

    public Vector3d Xaxis { get; }
}
