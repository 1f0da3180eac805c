// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

public readonly struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3d XAxis => new(1, 0, 0);

    public static Vector3d YAxis => new(0, 1, 0);

    public static Vector3d ZAxis => new(0, 0, 1);

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public Vector3d GetNormal() => Length == 0 ? this : this / Length;

    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

    /// <summary>
    /// Internal here, while AutoCAD's Vector3d.CrossProduct is public.
    /// </summary>
    internal Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

    public Vector3d TransformBy(Matrix3d matrix) => matrix.Apply(this);

    public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;

    public override bool Equals(object? obj) => obj is Vector3d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override string ToString() => $"({X},{Y},{Z})";

    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);

    public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);

    public static Vector3d operator /(Vector3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
}
