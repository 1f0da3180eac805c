using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Бесшовная сетка одним листом — команда <c>Сетка_Лист</c> (REQ-0108).
/// Лист разворачивается на фактические габариты без раскроя из бухты и без полей.</summary>
public static class MeshSingleSheet
{
    /// <summary>Собирает документ сетки <b>одним листом</b>.
    /// <paramref name="cutLengthMm"/>/<paramref name="cutWidthMm"/> — фактические габариты листа (пользователь
    /// может задать лист произвольных размеров, не больше номинала бухты); по умолчанию — номинал (LengthMm×WidthMm).</summary>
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

    /// <summary>REQ-0108.3: визуальный стиль текущей презентации сетки с
    /// переопределением режима отрисовки именно для одиночного листа.</summary>
    public static MeshDisplayStyle Presentation(MeshAreaDocument model, MeshDisplayStyle defaults)
        => model.Options.SingleSheet && model.SheetDisplayMode is { } mode ? defaults with { Mode = mode } : defaults;

    /// <summary>Текст выносного обозначения листа: поз. №, обозначение из
    /// каталога и габарит в текущих единицах чертежа.</summary>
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
