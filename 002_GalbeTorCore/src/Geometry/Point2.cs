namespace GalbeTor.Geometry;

/// <summary>A point in the drawing plane, in millimetres.</summary>
public readonly record struct Point2(double X, double Y)
{
    /// <summary>The straight distance to <paramref name="other"/>.</summary>
    public double DistanceTo(Point2 other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
}
