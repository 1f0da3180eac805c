// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A circle; its parameter is the angle in the plane of its normal, from 0 to 2π.</summary>
public sealed class Circle : Curve
{
    public Circle(Point3d center, Vector3d normal, double radius)
    {
        Center = center;
        Normal = normal;
        Radius = radius;
    }

    public Point3d Center { get; set; }

    public Vector3d Normal { get; set; } = Vector3d.ZAxis;

    public double Radius { get; set; }

    public override bool Closed => true;

    public override void TransformBy(Matrix3d transform)
    {
        Center = Center.TransformBy(transform);
        Normal = Normal.TransformBy(transform);
        Normal /= Normal.Length;
        Radius *= transform.UniformScale;
    }

    internal override IReadOnlyList<Piece> Pieces() => [Piece.Arc(Center, Normal, Radius, 0, 2 * Math.PI, 0, 2 * Math.PI)];
}
