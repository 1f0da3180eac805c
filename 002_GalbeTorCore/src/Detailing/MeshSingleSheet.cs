using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>A seamless mesh as one sheet, for the <c>GALBETOR_SINGLEMESH</c> command.
/// The sheet is laid out at its actual size, with no cutting from the roll and no margins.</summary>
public static class MeshSingleSheet
{
    /// <summary>Builds a mesh document as <b>one sheet</b>.
    /// <paramref name="cutLengthMm"/>/<paramref name="cutWidthMm"/> are the actual sheet size (the user
    /// may set any sheet size up to the nominal roll size); by default, the nominal size
    /// (LengthMm×WidthMm).</summary>
    public static MeshAreaDocument Create(WeldedMeshProduct product, double drawingUnitMm, double? cutLengthMm = null, double? cutWidthMm = null)
    {
        // Validate the catalogue product before its nominal length and width serve as defaults and
        // upper bounds for the sheet size.
        product.Validate();
        double L = cutLengthMm ?? product.LengthMm, W = cutWidthMm ?? product.WidthMm;
        // A cut size must be finite, at least 1 mm and no larger than the nominal product on
        // either side; NaN and infinity fail the finite check.
        if (!double.IsFinite(L) || !double.IsFinite(W) || L < 1.0 || W < 1.0
            || L > product.LengthMm || W > product.WidthMm) throw new ArgumentException(S.Sheet_DimensionRange);
        // The boundary is an axis-aligned L×W rectangle from the origin, and zero cover, laps and
        // no optimisation keep the sheet at exactly that size.
        var model = new MeshAreaDocument
        {
            Product = product,
            DrawingUnitMm = drawingUnitMm,
            Boundary = new MeshBoundary { Outer = [new Point2(0, 0), new Point2(L, 0), new Point2(L, W), new Point2(0, W)] },
            Options = new MeshAreaOptions
            {
                SingleSheet = true,
                CoverMm = 0,
                LapXmm = 0,
                LapYmm = 0,
                Optimize = false,
                Location = S.Sheet_StandaloneLocation,
                LapBasis = S.Sheet_LapBasis,
            },
        };
        // Validate the finished document so settings checked only at document level are enforced
        // here too.
        model.Validate();
        return model;
    }

    /// <summary>The visual style of the current mesh presentation, with the display mode
    /// overridden for a single sheet only.</summary>
    public static MeshDisplayStyle Presentation(MeshAreaDocument model, MeshDisplayStyle defaults)
        => model.Options.SingleSheet && model.SheetDisplayMode is { } mode ? defaults with { Mode = mode } : defaults;

    /// <summary>Text of the sheet callout: the position number, the designation from the
    /// catalogue and the size in the current drawing units.</summary>
    public static string LabelText(MeshAreaDocument model)
    {
        // Width and height come from the outline's extents, so a sheet of 6000×2300 mm gives 6000
        // and 2300 here.
        double lengthMm = model.Boundary.Outer.Max(p => p.X) - model.Boundary.Outer.Min(p => p.X);
        double widthMm = model.Boundary.Outer.Max(p => p.Y) - model.Boundary.Outer.Min(p => p.Y);
        // A unit size of 1 labels millimetres and 10 labels centimetres; any other value is
        // labelled as metres.
        string unit = model.DrawingUnitMm == 1.0 ? S.Name_Mm : model.DrawingUnitMm == 10.0 ? S.Name_Cm : S.Name_M;
        // Control characters are removed and the designation is cut to 64 characters so the
        // callout stays on one line.
        string designation = new string(model.Product.Designation.Where(c => !char.IsControl(c)).Take(64).ToArray());
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{model.SheetMark ?? S.Sheet_Mark_Default} | {designation} | {lengthMm / model.DrawingUnitMm:0.0}×{widthMm / model.DrawingUnitMm:0.0} {unit}");
    }
}
