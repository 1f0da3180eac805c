namespace GalbeTor.Geometry;

/// <summary>A vector in space, in millimetres.</summary>
public readonly record struct Vector3(double X, double Y, double Z);
