// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum HatchPatternType
{
    PreDefined = 1,
}

public enum HatchLoopTypes
{
    External = 1,
}

public sealed class BulgeVertex
{
    internal BulgeVertex(Point2d vertex, double bulge)
    {
        Vertex = vertex;
        Bulge = bulge;
    }

    public Point2d Vertex { get; }

    public double Bulge { get; }
}

public sealed class BulgeVertexCollection : Collection<BulgeVertex>
{
}

/// <summary>A boundary of a hatch: vertices with bulges when it was given as a polyline.</summary>
public sealed class HatchLoop
{
    internal HatchLoop(HatchLoopTypes loopType, BulgeVertexCollection? polyline)
    {
        LoopType = loopType;
        Polyline = polyline ?? [];
    }

    internal HatchLoopTypes LoopType { get; }

    public bool IsPolyline => Polyline.Count > 0;

    public BulgeVertexCollection Polyline { get; }
}

/// <summary>A filled area: its pattern and its loops, which are kept as given.</summary>
public sealed class Hatch : Entity
{
    private List<HatchLoop> _loops = [];

    internal HatchPatternType PatternType { get; private set; }

    public string PatternName { get; private set; } = string.Empty;

    public double PatternScale { get; set; } = 1;

    public double PatternAngle { get; set; }

    public bool Associative { get; set; }

    public int NumberOfLoops => _loops.Count;

    public void SetHatchPattern(HatchPatternType patternType, string patternName)
    {
        PatternType = patternType;
        PatternName = patternName;
    }

    /// <summary>A loop from the boundary entities: a polyline gives its vertices, a circle its two halves.</summary>
    public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjectIds)
    {
        var vertices = new BulgeVertexCollection();
        foreach (var id in dbObjectIds)
        {
            switch (id.Target)
            {
                case Polyline polyline:
                    for (int i = 0; i < polyline.NumberOfVertices; i++) vertices.Add(new BulgeVertex(polyline.GetPoint2dAt(i), polyline.GetBulgeAt(i)));
                    break;
                // A circle becomes a polyline loop of two half-circle bulges (bulge 1 each), so
                // IsPolyline is true; AutoCAD keeps a circle boundary as an edge loop with a
                // circular arc, not as a polyline.
                case Circle circle:
                    vertices.Add(new BulgeVertex(new Point2d(circle.Center.X + circle.Radius, circle.Center.Y), 1));
                    vertices.Add(new BulgeVertex(new Point2d(circle.Center.X - circle.Radius, circle.Center.Y), 1));
                    break;
            }
        }
        _loops.Add(new HatchLoop(loopType, vertices));
    }

    public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
    {
        var loop = new BulgeVertexCollection();
        for (int i = 0; i < vertices.Count; i++) loop.Add(new BulgeVertex(vertices[i], i < bulges.Count ? bulges[i] : 0));
        _loops.Add(new HatchLoop(loopType, loop));
    }

    public HatchLoop GetLoopAt(int loopIndex) => _loops[loopIndex];

    /// <summary>Nothing is drawn here: the fill is its loops.</summary>
    public void EvaluateHatch(bool underEstimateNumLines)
    {
    }

    /// <summary>The box around the loops' vertices.</summary>
    public override Extents3d GeometricExtents
    {
        get
        {
            var extents = new Extents3d();
            foreach (var vertex in _loops.SelectMany(l => l.Polyline)) extents.AddPoint(new Point3d(vertex.Vertex.X, vertex.Vertex.Y, 0));
            return extents;
        }
    }

    public override void TransformBy(Matrix3d transform)
    {
        // Only the loops and PatternScale change here; this stub leaves PatternAngle as it was
        // under a rotation, unlike AutoCAD, which rotates the pattern with the hatch.
        double sign = Math.Sign(transform.Determinant);
        _loops = [.. _loops.Select(l =>
        {
            var moved = new BulgeVertexCollection();
            foreach (var v in l.Polyline)
            {
                var p = new Point3d(v.Vertex.X, v.Vertex.Y, 0).TransformBy(transform);
                moved.Add(new BulgeVertex(new Point2d(p.X, p.Y), v.Bulge * sign));
            }
            return new HatchLoop(l.LoopType, moved);
        })];
        PatternScale *= transform.UniformScale;
    }

    public override object Clone()
    {
        var copy = (Hatch)base.Clone();
        copy._loops = [.. _loops];
        return copy;
    }
}
