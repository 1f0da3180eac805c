// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// A circular arc, counter-clockwise about its normal from the start angle to the end angle; the
/// angles are measured in the plane of the normal and the parameter is the angle.
/// </summary>
public sealed class Arc : Curve
{
    public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
    {
        Center = center;
        Normal = normal;
        Radius = radius;
        StartAngle = startAngle;
        EndAngle = endAngle;
    }

    public Point3d Center { get; set; }

    public Vector3d Normal { get; set; } = Vector3d.ZAxis;

    public double Radius { get; set; }

    public double StartAngle { get; set; }

    public double EndAngle { get; set; }

    /// <summary>The sweep from start to end angle, in (0, 2π].</summary>
    internal double TotalAngle
    {
        get
        {
            double sweep = (EndAngle - StartAngle) % (2 * Math.PI);
            return sweep <= 0 ? sweep + 2 * Math.PI : sweep;
        }
    }

    public override void TransformBy(Matrix3d transform)
    {
        Point3d start = StartPoint.TransformBy(transform), end = EndPoint.TransformBy(transform);
        Center = Center.TransformBy(transform);
        Normal = Normal.TransformBy(transform);
        Normal /= Normal.Length;
        Radius *= transform.UniformScale;
        if (transform.Determinant < 0) (start, end) = (end, start);
        StartAngle = AngleInPlane(start);
        EndAngle = AngleInPlane(end);
    }

    internal override IReadOnlyList<Piece> Pieces() => [Piece.Arc(Center, Normal, Radius, StartAngle, TotalAngle, StartAngle, StartAngle + TotalAngle)];

    private double AngleInPlane(Point3d point)
    {
        var (x, y, _) = new Plane(Center, Normal).Axes();
        var v = point - Center;
        double angle = Math.Atan2(v.DotProduct(y), v.DotProduct(x));
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }
}
