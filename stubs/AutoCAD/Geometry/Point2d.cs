// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d : IEquatable<Point2d>
{
    public Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }

    public double Y { get; }

    /// <summary>
    /// Internal here. AutoCAD's Point2d.DistanceTo is public.
    /// </summary>
    internal double DistanceTo(Point2d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y));

    public bool Equals(Point2d other) => X == other.X && Y == other.Y;

    public override bool Equals(object? obj) => obj is Point2d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y);

    public override string ToString() => $"({X},{Y})";

    public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);

    public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);
}
