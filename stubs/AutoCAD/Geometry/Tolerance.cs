// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

public sealed class Tolerance
{
    public Tolerance(double equalVector, double equalPoint)
    {
        EqualVector = equalVector;
        EqualPoint = equalPoint;
    }

    public static Tolerance Global { get; set; } = new(1e-10, 1e-10);

    public double EqualPoint { get; }

    public double EqualVector { get; }
}
