// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz[2])
    {
    }

    public static Point3d Origin => default;

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public double DistanceTo(Point3d point) => (this - point).Length;

    public Point3d TransformBy(Matrix3d matrix) => matrix.Apply(this);

    public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;

    public override bool Equals(object? obj) => obj is Point3d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override string ToString() => $"({X},{Y},{Z})";

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}
