using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// A first-open reference plane around the origin, expressed in drawing units.
/// </summary>
public sealed record DrawingWorkspacePlan(
    double Width,
    double Height,
    double GridSpacing)
{
    /// <summary>
    /// With this plan the origin sits 10% in from the lower-left corner and the centre is at 40% of
    /// width and height.
    /// </summary>
    public Point2 Centre => new(Width * 0.4, Height * 0.4);
    public Point2 Minimum => new(-Width * 0.1, -Height * 0.1);
    public Point2 Maximum => new(Width * 0.9, Height * 0.9);

    /// <param name="aspectRatio">Viewport width divided by height</param>
    public static DrawingWorkspacePlan Create(string unit, double aspectRatio)
    {
        if (!double.IsFinite(aspectRatio) || aspectRatio <= 0d)
        {
            throw new ArgumentException("A positive viewport aspect ratio is required.");
        }

        var factor = DrawingUnits.Factor(unit);
        // The first view is 12 m tall whatever the unit: 12000 in mm, 1200 in cm, 12 in m.
        var height = 12_000d / factor;
        // The grid is always 100 mm, and the width follows the aspect ratio, so 1.5 gives 18000 mm
        // by 12000 mm.
        return new DrawingWorkspacePlan(height * aspectRatio, height, 100d / factor);
    }
}
