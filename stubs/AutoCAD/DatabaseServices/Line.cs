// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A straight line; its parameter is the distance from the start.</summary>
public sealed class Line : Curve
{
    public Line(Point3d start, Point3d end)
    {
        StartPoint = start;
        EndPoint = end;
    }

    public new Point3d StartPoint { get; set; }

    public new Point3d EndPoint { get; set; }

    public override void TransformBy(Matrix3d transform)
    {
        StartPoint = StartPoint.TransformBy(transform);
        EndPoint = EndPoint.TransformBy(transform);
    }

    internal override IReadOnlyList<Piece> Pieces() => [Piece.Straight(StartPoint, EndPoint, 0, StartPoint.DistanceTo(EndPoint))];
}
