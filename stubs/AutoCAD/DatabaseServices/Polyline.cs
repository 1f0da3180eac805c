// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum SegmentType
{
    Line,
    Arc,
    Coincident,
    Point,
    Empty,
}

/// <summary>
/// A lightweight polyline: 2D vertices in the plane of its normal at its elevation, each with the
/// bulge (tan of a quarter of the signed sweep) and widths of the segment it starts. Segment i runs
/// over parameters i to i + 1.
/// </summary>
public sealed class Polyline : Curve
{
    private List<Vertex> _vertices = [];

    public Polyline()
    {
    }

    public Polyline(int vertices)
    {
        _vertices.Capacity = vertices;
    }

    public int NumberOfVertices => _vertices.Count;

    public Vector3d Normal { get; set; } = Vector3d.ZAxis;

    public double Elevation { get; set; }

    public double Thickness { get; set; }

    public bool Plinegen { get; set; }

    /// <summary>The one width of all segments (0 when they differ); setting it sets them all.</summary>
    public double ConstantWidth
    {
        get => _vertices.Count > 0 && _vertices.All(v => v.StartWidth == _vertices[0].StartWidth && v.EndWidth == _vertices[0].StartWidth) ? _vertices[0].StartWidth : 0;
        set => _vertices = [.. _vertices.Select(v => v with { StartWidth = value, EndWidth = value })];
    }

    public double Length => TotalLength;

    public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) =>
        _vertices.Insert(index, new Vertex(point, bulge, startWidth, endWidth));

    public void RemoveVertexAt(int index) => _vertices.RemoveAt(index);

    public Point2d GetPoint2dAt(int index) => _vertices[index].Point;

    public Point3d GetPoint3dAt(int index) => ToWorld(_vertices[index].Point);

    public void SetPointAt(int index, Point2d point) => _vertices[index] = _vertices[index] with { Point = point };

    public double GetBulgeAt(int index) => _vertices[index].Bulge;

    public void SetBulgeAt(int index, double bulge) => _vertices[index] = _vertices[index] with { Bulge = bulge };

    public double GetStartWidthAt(int index) => _vertices[index].StartWidth;

    public double GetEndWidthAt(int index) => _vertices[index].EndWidth;

    public void SetStartWidthAt(int index, double width) => _vertices[index] = _vertices[index] with { StartWidth = width };

    public void SetEndWidthAt(int index, double width) => _vertices[index] = _vertices[index] with { EndWidth = width };

    public SegmentType GetSegmentType(int index)
    {
        if (index < 0 || index >= _vertices.Count || (!Closed && index == _vertices.Count - 1)) return _vertices.Count == 1 ? SegmentType.Point : SegmentType.Empty;
        Point2d a = _vertices[index].Point, b = _vertices[(index + 1) % _vertices.Count].Point;
        if (a == b) return SegmentType.Coincident;
        return _vertices[index].Bulge == 0 ? SegmentType.Line : SegmentType.Arc;
    }

    public CircularArc3d GetArcSegmentAt(int index)
    {
        var piece = Segment(index);
        // Only the segment's centre is passed on, so the radius, start angle, sweep and normal
        // worked out in Segment are dropped, whereas AutoCAD's GetArcSegmentAt returns the full
        // arc of the segment.
        return new CircularArc3d(piece.Center);
    }

    public override void TransformBy(Matrix3d transform)
    {
        if (_vertices.Count == 0) return;
        var world = _vertices.Select(v => ToWorld(v.Point).TransformBy(transform)).ToList();
        var normal = Normal.TransformBy(transform);
        Normal = normal / normal.Length;
        var toPlane = Matrix3d.WorldToPlane(Normal);
        double sign = Math.Sign(transform.Determinant), scale = transform.UniformScale;
        Elevation = world[0].TransformBy(toPlane).Z;
        _vertices = [.. _vertices.Select((v, i) =>
        {
            var local = world[i].TransformBy(toPlane);
            return new Vertex(new Point2d(local.X, local.Y), v.Bulge * sign, v.StartWidth * scale, v.EndWidth * scale);
        })];
    }

    public override object Clone()
    {
        var copy = (Polyline)base.Clone();
        copy._vertices = [.. _vertices];
        return copy;
    }

    internal override IReadOnlyList<Piece> Pieces()
    {
        if (_vertices.Count < 2)
        {
            var point = _vertices.Count == 0 ? ToWorld(default) : GetPoint3dAt(0);
            return [Piece.Straight(point, point, 0, 0)];
        }
        int count = Closed ? _vertices.Count : _vertices.Count - 1;
        return [.. Enumerable.Range(0, count).Select(Segment)];
    }

    private Piece Segment(int index)
    {
        Point2d a = _vertices[index].Point, b = _vertices[(index + 1) % _vertices.Count].Point;
        double bulge = _vertices[index].Bulge;
        if (bulge == 0 || a == b) return Piece.Straight(ToWorld(a), ToWorld(b), index, index + 1);
        double sweep = 4 * Math.Atan(bulge), chord = a.DistanceTo(b);
        double h = chord / 2 / Math.Tan(sweep / 2);
        double ux = (b.X - a.X) / chord, uy = (b.Y - a.Y) / chord;
        var center = new Point2d((a.X + b.X) / 2 - uy * h, (a.Y + b.Y) / 2 + ux * h);
        double radius = chord / (2 * Math.Abs(Math.Sin(sweep / 2)));
        double start = Math.Atan2(a.Y - center.Y, a.X - center.X);
        return Piece.Arc(ToWorld(center), Normal, radius, start, sweep, index, index + 1);
    }

    private Point3d ToWorld(Point2d point) => new Point3d(point.X, point.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(Normal));

    private sealed record Vertex(Point2d Point, double Bulge, double StartWidth, double EndWidth);
}
