// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry;

public class Point2dCollection : Collection<Point2d>
{
    public Point2dCollection(Point2d[] points)
        : base(new List<Point2d>(points))
    {
    }
}

public class Point3dCollection : Collection<Point3d>, IDisposable
{
    public void Dispose()
    {
    }
}

public class IntegerCollection : Collection<int>
{
}
