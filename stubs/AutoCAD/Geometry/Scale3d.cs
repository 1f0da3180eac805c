// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

public readonly struct Scale3d : IEquatable<Scale3d>
{
    public Scale3d(double factor)
        : this(factor, factor, factor)
    {
    }

    internal Scale3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public bool Equals(Scale3d other) => X == other.X && Y == other.Y && Z == other.Z;

    public override bool Equals(object? obj) => obj is Scale3d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}
