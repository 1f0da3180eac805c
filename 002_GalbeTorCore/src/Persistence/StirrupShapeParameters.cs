/*
 * Holds the shape and size settings of a stirrup entity, defaulting to a 300 by 500 mm rectangular
 * hoop. Validate rejects any value outside the accepted shapes and ranges with an
 * ArgumentException.
 */
namespace GalbeTor.Core.Persistence;

public sealed record StirrupShapeParameters
{
    public string Shape { init; get; } = "RectangularHoop";
    public double WidthMm { init; get; } = 300;
    public double HeightMm { init; get; } = 500;
    public double CircularOverlapDegrees { init; get; } = 60;
    public double ClosureRotationDegrees { init; get; } = 0;
    public bool MirrorHorizontally { init; get; }
    public bool MirrorVertically { init; get; }
    public void Validate()
    {
        if (Shape is not ("RectangularHoop" or "Circular" or "TiedHoop" or "DiagonalTie" or "SpirallyCoiledBar"))
            throw new ArgumentException("四肢エンティティの形状が不正です。");
        if (!double.IsFinite(WidthMm) || WidthMm <= 0 || WidthMm > 1e6 || !double.IsFinite(HeightMm) || HeightMm <= 0 || HeightMm > 1e6)
            throw new ArgumentException("四肢エンティティの形状サイズが不正です。");
        // The overlap angle must lie between 15 and 180 degrees, and the closure rotation within
        // plus or minus 360 degrees, both inclusive.
        if (!double.IsFinite(CircularOverlapDegrees) || CircularOverlapDegrees is < 15 or > 180 || !double.IsFinite(ClosureRotationDegrees) || Math.Abs(ClosureRotationDegrees) > 360)
            throw new ArgumentException("四肢エンティティの回転または重ね継手角度が不正です。");
        // Circular and spiral shapes need equal width and height, allowing only a 1e-6 mm
        // difference.
        if (Shape is ("Circular" or "SpirallyCoiledBar") && Math.Abs(WidthMm - HeightMm) > 1e-6)
            throw new ArgumentException("円形および螺旋四肢の幅と高さは同一でなければなりません。");
    }
}
