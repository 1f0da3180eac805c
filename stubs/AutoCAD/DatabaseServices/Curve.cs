// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Only OnBothOperands exists in this stub; AutoCAD's Intersect also has ExtendThis, ExtendArgument
/// and ExtendBoth.
/// </summary>
public enum Intersect
{
    OnBothOperands,
}

/// <summary>
/// A curve answers its questions through its pieces: straight pieces and circular arcs in world
/// coordinates, each running over a range of the curve's parameter.
/// </summary>
public abstract class Curve : Entity
{
    public virtual Point3d StartPoint => Pieces()[0].PointAt(0);

    public virtual Point3d EndPoint => Pieces()[^1].PointAt(1);

    public double StartParam => Pieces()[0].P0;

    public double EndParam => Pieces()[^1].P1;

    /// <summary>
    /// Settable on every curve in this stub; AutoCAD's Curve.Closed can only be read, and only
    /// subclasses such as Polyline offer a setter.
    /// </summary>
    public virtual bool Closed { get; set; }

    public override Extents3d GeometricExtents
    {
        get
        {
            var extents = new Extents3d();
            foreach (var piece in Pieces()) piece.AddTo(ref extents);
            return extents;
        }
    }

    internal double TotalLength => Pieces().Sum(p => p.Length);

    public Point3d GetPointAtParameter(double value)
    {
        // A parameter before the start or past the end gives the nearer end point in this stub,
        // unlike AutoCAD, which throws for a parameter outside the curve's range.
        var piece = PieceAtParameter(value);
        return piece.PointAt(piece.T(value));
    }

    public double GetParameterAtPoint(Point3d point)
    {
        // A point off the curve gives the parameter of its nearest point in this stub, unlike
        // AutoCAD, which throws when the point is not on the curve.
        var (piece, t) = Nearest(point);
        return piece.P0 + t * (piece.P1 - piece.P0);
    }

    public double GetDistanceAtParameter(double value)
    {
        double distance = 0;
        foreach (var piece in Pieces())
        {
            // A parameter outside the range is clamped to the ends in this stub; AutoCAD throws
            // for it.
            if (value <= piece.P1 || piece == Pieces()[^1]) return distance + piece.Length * piece.T(value);
            distance += piece.Length;
        }
        return distance;
    }

    internal double GetParameterAtDistance(double distance)
    {
        var pieces = Pieces();
        foreach (var piece in pieces)
        {
            if (distance <= piece.Length || piece == pieces[^1])
            {
                double t = piece.Length == 0 ? 0 : distance / piece.Length;
                return piece.P0 + t * (piece.P1 - piece.P0);
            }
            distance -= piece.Length;
        }
        return EndParam;
    }

    /// <summary>
    /// A distance below zero or beyond the length gives the nearer end point in this stub; AutoCAD
    /// throws for it.
    /// </summary>
    public Point3d GetPointAtDist(double distance) => GetPointAtParameter(GetParameterAtDistance(distance));

    /// <summary>The nearest point of the curve; with extend, of its first or last piece carried on.</summary>
    public Point3d GetClosestPointTo(Point3d point, bool extend)
    {
        var (piece, t) = Nearest(point, extend);
        return piece.PointAt(t);
    }

    /// <summary>Adds the points where the two curves cross (on both, as they are).</summary>
    public void IntersectWith(Entity entity, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
    {
        if (entity is not Curve other) return;
        foreach (var a in Pieces())
            foreach (var b in other.Pieces())
                foreach (var point in Piece.Crossings(a, b))
                    if (!points.Any(p => p.DistanceTo(point) < 1e-9)) points.Add(point);
    }

    /// <summary>The curve's pieces in order; never empty.</summary>
    internal abstract IReadOnlyList<Piece> Pieces();

    private Piece PieceAtParameter(double value)
    {
        var pieces = Pieces();
        return pieces.FirstOrDefault(p => value <= p.P1) ?? pieces[^1];
    }

    private (Piece Piece, double T) Nearest(Point3d point, bool extend = false)
    {
        var pieces = Pieces();
        Piece best = pieces[0];
        double bestT = 0, bestDistance = double.MaxValue;
        for (int i = 0; i < pieces.Count; i++)
        {
            bool extendStart = extend && i == 0 && !Closed, extendEnd = extend && i == pieces.Count - 1 && !Closed;
            double t = pieces[i].Nearest(point, extendStart, extendEnd);
            double distance = pieces[i].PointAt(t).DistanceTo(point);
            if (distance < bestDistance)
            {
                (best, bestT, bestDistance) = (pieces[i], t, distance);
            }
        }
        return (best, bestT);
    }
}

/// <summary>A straight piece from A to B, or a circular arc (centre, plane axes, radius, start angle, signed sweep).</summary>
internal sealed class Piece
{
    private Piece()
    {
    }

    public double P0 { get; private init; }

    public double P1 { get; private init; }

    public bool IsArc { get; private init; }

    public Point3d A { get; private init; }

    public Point3d B { get; private init; }

    public Point3d Center { get; private init; }

    public Vector3d AxisX { get; private init; }

    public Vector3d AxisY { get; private init; }

    public double Radius { get; private init; }

    public double StartAngle { get; private init; }

    public double Sweep { get; private init; }

    public double Length => IsArc ? Radius * Math.Abs(Sweep) : A.DistanceTo(B);

    public static Piece Straight(Point3d a, Point3d b, double p0, double p1) => new() { A = a, B = b, P0 = p0, P1 = p1 };

    /// <summary>An arc in the plane of the normal (axes by the arbitrary-axis rule), angles in that plane.</summary>
    public static Piece Arc(Point3d center, Vector3d normal, double radius, double startAngle, double sweep, double p0, double p1)
    {
        var (x, y, _) = new Plane(center, normal).Axes();
        return new Piece { Center = center, AxisX = x, AxisY = y, Radius = radius, StartAngle = startAngle, Sweep = sweep, P0 = p0, P1 = p1, IsArc = true };
    }

    public double T(double parameter) => P1 == P0 ? 0 : Math.Clamp((parameter - P0) / (P1 - P0), 0, 1);

    public Point3d PointAt(double t)
    {
        if (!IsArc) return A + (B - A) * t;
        return OnCircle(StartAngle + t * Sweep);
    }

    private Point3d OnCircle(double angle) => Center + AxisX * (Radius * Math.Cos(angle)) + AxisY * (Radius * Math.Sin(angle));


    public double Nearest(Point3d point, bool extendStart, bool extendEnd)
    {
        if (!IsArc)
        {
            var d = B - A;
            double lengthSquared = d.DotProduct(d);
            double t = lengthSquared == 0 ? 0 : (point - A).DotProduct(d) / lengthSquared;
            return Math.Clamp(t, extendStart ? double.MinValue : 0, extendEnd ? double.MaxValue : 1);
        }
        var v = point - Center;
        double angle = Math.Atan2(v.DotProduct(AxisY), v.DotProduct(AxisX));
        double along = Math.Sign(Sweep) * (angle - StartAngle);
        along -= 2 * Math.PI * Math.Floor(along / (2 * Math.PI));
        double tAlong = Sweep == 0 ? 0 : along / Math.Abs(Sweep);
        if (tAlong <= 1) return tAlong;
        return PointAt(0).DistanceTo(point) <= PointAt(1).DistanceTo(point) ? 0 : 1;
    }

    public void AddTo(ref Extents3d extents)
    {
        extents.AddPoint(PointAt(0));
        extents.AddPoint(PointAt(1));
        if (!IsArc) return;
        // The arc's extreme points along the world axes, where the arc passes them.
        foreach (var axis in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis })
        {
            double angle = Math.Atan2(AxisY.DotProduct(axis), AxisX.DotProduct(axis));
            foreach (double candidate in new[] { angle, angle + Math.PI })
            {
                var point = OnCircle(candidate);
                if (Nearest(point, false, false) is > 0 and < 1) extents.AddPoint(point);
            }
        }
    }

    /// <summary>The points where two pieces meet, found in the plane of the first arc or in XY.</summary>
    public static IEnumerable<Point3d> Crossings(Piece a, Piece b)
    {
        var candidates = new List<Point3d>();
        if (!a.IsArc && !b.IsArc)
        {
            var d1 = a.B - a.A;
            var d2 = b.B - b.A;
            var n = d1.CrossProduct(d2);
            double nn = n.DotProduct(n);
            if (nn < 1e-20) yield break;
            var w = b.A - a.A;
            double t = w.CrossProduct(d2).DotProduct(n) / nn;
            candidates.Add(a.PointAt(t));
        }
        else
        {
            var arc = a.IsArc ? a : b;
            var other = a.IsArc ? b : a;
            if (!other.IsArc)
            {
                var d = other.B - other.A;
                var f = other.A - arc.Center;
                double qa = d.DotProduct(d), qb = 2 * f.DotProduct(d), qc = f.DotProduct(f) - arc.Radius * arc.Radius;
                double disc = qb * qb - 4 * qa * qc;
                if (qa == 0 || disc < 0) yield break;
                foreach (double t in new[] { (-qb - Math.Sqrt(disc)) / (2 * qa), (-qb + Math.Sqrt(disc)) / (2 * qa) }) candidates.Add(other.PointAt(t));
            }
            else
            {
                var between = other.Center - arc.Center;
                double distance = between.Length;
                if (distance == 0 || distance > arc.Radius + other.Radius || distance < Math.Abs(arc.Radius - other.Radius)) yield break;
                double along = (distance * distance + arc.Radius * arc.Radius - other.Radius * other.Radius) / (2 * distance);
                double h = Math.Sqrt(Math.Max(0, arc.Radius * arc.Radius - along * along));
                var u = between / distance;
                var normal = arc.AxisX.CrossProduct(arc.AxisY);
                var side = normal.CrossProduct(u);
                candidates.Add(arc.Center + u * along + side * h);
                candidates.Add(arc.Center + u * along - side * h);
            }
        }
        foreach (var point in candidates)
            if (a.PointAt(a.Nearest(point, false, false)).DistanceTo(point) < 1e-9 && b.PointAt(b.Nearest(point, false, false)).DistanceTo(point) < 1e-9)
                yield return point;
    }
}
