/*
 * Describes a paper drawing frame: sheet format and orientation, margins, model scale and optional
 * fold marks. PaperSize resolves the sheet dimensions, and Validate checks every setting and that
 * the margins leave at least 10 mm of drawing area. PlacementFactor and FoldStrokes validate first
 * before deriving a scale factor or the short fold tick strokes on the sheet border.
 */
namespace GalbeTor.Core.Detailing;

using GalbeTor.Geometry;

public sealed record DrawingFrameOptions
{
    public string Format { get; init; } = "A3";
    public string Orientation { get; init; } = "Landscape";
    public double CustomWidthMm { get; init; } = 420;
    public double CustomHeightMm { get; init; } = 297;
    public double LeftMm { get; init; } = 25;
    public double RightMm { get; init; } = 5;
    public double TopMm { get; init; } = 5;
    public double BottomMm { get; init; } = 5;
    public double ModelScale { get; init; } = 100;
    public bool UseModelScale { get; init; } = true;
    public bool FoldMarks { get; init; }
    public double FoldWidthMm { get; init; } = 210;
    public double FoldHeightMm { get; init; } = 297;

    public double PlacementFactor(
        double millimetresPerDrawingUnit,
        bool paperSpace = false)
    {
        Validate();
        if (!double.IsFinite(millimetresPerDrawingUnit) || millimetresPerDrawingUnit <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(millimetresPerDrawingUnit));
        }

        // Model space with UseModelScale divides the model scale by the unit size, e.g. scale 100
        // in metre units gives 100 / 1000 = 0.1; paper space or a disabled model scale gives 1 /
        // unit.
        return (!paperSpace && UseModelScale ? ModelScale : 1) /
               millimetresPerDrawingUnit;
    }

    public (double Width, double Height) PaperSize()
    {
        // Sizes are listed short side first; an unknown format throws here, so Validate also
        // rejects it.
        var (width, height) = Format switch
        {
            "A0" => (841d, 1189d),
            "A1" => (594d, 841d),
            "A2" => (420d, 594d),
            "A3" => (297d, 420d),
            "A4" => (210d, 297d),
            "Custom" => (CustomWidthMm, CustomHeightMm),
            _ => throw new ArgumentException("Invalid drawing format.")
        };
        return Orientation == "Landscape"
            ? (Math.Max(width, height), Math.Min(width, height))
            : (Math.Min(width, height), Math.Max(width, height));
    }

    public void Validate()
    {
        if (Orientation is not ("Portrait" or "Landscape"))
            throw new ArgumentException(
                "Drawing orientation must be Portrait or Landscape.");
        // Custom and fold sizes are checked whatever the format is.
        foreach (var value in new[] { CustomWidthMm, CustomHeightMm, FoldWidthMm, FoldHeightMm })
        {
            if (!double.IsFinite(value) || value is < 50 or > 10000)
                throw new ArgumentException("Invalid drawing paper dimensions.");
        }
        foreach (var value in new[] { LeftMm, RightMm, TopMm, BottomMm })
        {
            if (!double.IsFinite(value) || value is < 0 or > 1000)
                throw new ArgumentException("Invalid drawing frame margin.");
        }

        if (!double.IsFinite(ModelScale) || ModelScale is < 1 or > 10000)
            throw new ArgumentException("Invalid drawing model scale.");
        var size = PaperSize();
        if (size.Width - LeftMm - RightMm < 10 ||
            size.Height - TopMm - BottomMm < 10)
            throw new ArgumentException("Drawing margins leave no drawing area.");
    }

    public IReadOnlyList<FrameStroke> FoldStrokes()
    {
        Validate();
        var size = PaperSize();
        var strokes = new List<FrameStroke>();
        if (!FoldMarks)
            return strokes;

        // Vertical fold ticks step leftwards from the right edge one fold width at a time,
        // stopping before the left edge; for landscape A3 with 210 mm folds this gives one pair at
        // x = 210.
        for (var x = size.Width - FoldWidthMm; x > .001; x -= FoldWidthMm)
        {
            // Ticks are at most 3 mm long and never longer than the margin they sit in.
            strokes.Add(new FrameStroke(x, 0, x, Math.Min(3, BottomMm)));
            strokes.Add(new FrameStroke(x, size.Height, x, size.Height - Math.Min(3, TopMm)));
        }
        // Horizontal fold ticks step up from the bottom edge; a sheet no taller than one fold
        // height gets none.
        for (var y = FoldHeightMm; y < size.Height - .001; y += FoldHeightMm)
        {
            strokes.Add(new FrameStroke(0, y, Math.Min(3, LeftMm), y));
            strokes.Add(new FrameStroke(size.Width, y, size.Width - Math.Min(3, RightMm), y));
        }
        // A zero margin gives zero-length strokes, which are dropped here.
        return strokes.Where(s => s.X1 != s.X2 || s.Y1 != s.Y2).ToArray();
    }
}

public readonly record struct FrameStroke(double X1, double Y1, double X2, double Y2);
