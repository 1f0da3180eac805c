// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

public struct Extents3d
{
    private bool _set;

    internal Extents3d(Point3d min, Point3d max)
    {
        MinPoint = min;
        MaxPoint = max;
        _set = true;
    }

    public Point3d MinPoint { get; private set; }

    public Point3d MaxPoint { get; private set; }

    /// <summary>
    /// Internal here; AutoCAD's Extents3d.AddPoint is public.
    /// </summary>
    internal void AddPoint(Point3d point)
    {
        if (!_set)
        {
            this = new Extents3d(point, point);
            return;
        }
        MinPoint = new Point3d(Math.Min(MinPoint.X, point.X), Math.Min(MinPoint.Y, point.Y), Math.Min(MinPoint.Z, point.Z));
        MaxPoint = new Point3d(Math.Max(MaxPoint.X, point.X), Math.Max(MaxPoint.Y, point.Y), Math.Max(MaxPoint.Z, point.Z));
    }

    public void AddExtents(Extents3d extents)
    {
        if (!extents._set) return;
        AddPoint(extents.MinPoint);
        AddPoint(extents.MaxPoint);
    }

    /// <summary>Becomes the box around the eight transformed corners.</summary>
    public void TransformBy(Matrix3d matrix)
    {
        if (!_set) return;
        Point3d a = MinPoint, b = MaxPoint;
        _set = false;
        foreach (double x in new[] { a.X, b.X })
            foreach (double y in new[] { a.Y, b.Y })
                foreach (double z in new[] { a.Z, b.Z })
                    AddPoint(new Point3d(x, y, z).TransformBy(matrix));
    }
}
