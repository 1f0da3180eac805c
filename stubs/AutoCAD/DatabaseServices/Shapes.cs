// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A filled quadrilateral (or triangle, when the last two corners are one).</summary>
public sealed class Solid : Entity
{
    private Point3d[] _points;

    public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4)
    {
        _points = [pointer1, pointer2, pointer3, pointer4];
    }

    public Point3d GetPointAt(short index) => _points[index];

    public override Extents3d GeometricExtents
    {
        get
        {
            var extents = new Extents3d();
            foreach (var point in _points) extents.AddPoint(point);
            return extents;
        }
    }

    public override void TransformBy(Matrix3d transform) => _points = [.. _points.Select(p => p.TransformBy(transform))];
}

/// <summary>A point entity; the plug-in only recognises it by type.</summary>
public sealed class DBPoint : Entity
{
    internal DBPoint()
    {
    }
}

/// <summary>A leader line; its annotation is the object it points out.</summary>
public sealed class Leader : Entity
{
    public ObjectId Annotation { get; set; }

    public double Dimscale { get; set; } = 1;
}

public enum ContentType
{
    MTextContent = 2,
}

/// <summary>A multileader; its text content is handed out and taken back as a copy.</summary>
public sealed class MLeader : Entity
{
    private MText? _text;

    public ContentType ContentType { get; set; }

    public ObjectId MLeaderStyle { get; set; }

    public double ArrowSize { get; set; }

    public double TextHeight { get; set; }

    public MText MText
    {
        get => (MText)_text?.Clone()!;
        set => _text = (MText?)value?.Clone();
    }
}

/// <summary>Curves the plug-in only recognises by type; nothing here makes them.</summary>
public sealed class Spline : Curve
{
    internal Spline()
    {
    }

    internal override IReadOnlyList<Piece> Pieces() => throw new NotSupportedException("The stand-in makes no splines.");
}

public sealed class Ellipse : Curve
{
    internal Ellipse()
    {
    }

    internal override IReadOnlyList<Piece> Pieces() => throw new NotSupportedException("The stand-in makes no ellipses.");
}

public sealed class Polyline2d : Curve
{
    internal Polyline2d()
    {
    }

    internal override IReadOnlyList<Piece> Pieces() => throw new NotSupportedException("The stand-in makes no 2D polylines.");
}

public sealed class Polyline3d : Curve
{
    internal Polyline3d()
    {
    }

    internal override IReadOnlyList<Piece> Pieces() => throw new NotSupportedException("The stand-in makes no 3D polylines.");
}

/// <summary>A window of a paper-space layout onto model space.</summary>
public sealed class Viewport : Entity
{
    internal Viewport()
    {
    }
}

/// <summary>A view: where it looks from and at, its twist, and the size of the window.</summary>
public sealed class ViewTableRecord : SymbolTableRecord
{
    public Point2d CenterPoint { get; set; }

    public double Height { get; set; }

    public double Width { get; set; }

    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;

    public Point3d Target { get; set; }

    public double ViewTwist { get; set; }
}
