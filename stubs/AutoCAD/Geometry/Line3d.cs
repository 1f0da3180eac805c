// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

public sealed class Line3d
{
    public Line3d(Point3d point1, Point3d point2)
    {
        PointOnLine = point1;
        Direction = point2 - point1;
    }

    internal Point3d PointOnLine { get; }

    internal Vector3d Direction { get; }
}
