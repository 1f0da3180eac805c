using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Pure conversions between drawing units and the millimetres used by the
/// engineering geometry model. No AutoCAD types cross this boundary, so both
/// conversion directions are testable without a drawing database.
/// </summary>
public static class DrawingUnits
{
    /// <summary>mm per drawing unit for <c>mm</c> (×1), <c>cm</c> (×10) or <c>m</c> (×1000).</summary>
    public static double Factor(string unit) => unit switch
    {
        DrawingUnit.Millimetre => 1.0,
        DrawingUnit.Centimetre => 10.0,
        DrawingUnit.Metre => 1000.0,
        _ => throw new ArgumentException("Unknown drawing unit."),
    };

    /// <summary>
    /// Multiplies both coordinates by the mm-per-unit factor, so with a cm drawing (factor 10) the
    /// point (3, 4) becomes (30, 40) mm.
    /// </summary>
    public static Point2 ToMm(Point2 point, double factor) => new(point.X * factor, point.Y * factor);
    /// <summary>
    /// Inverse of ToMm; the factor must be non-zero, and Factor only ever returns 1, 10 or 1000.
    /// </summary>
    public static Point2 FromMm(Point2 point, double factor) => new(point.X / factor, point.Y / factor);

    /// <summary>
    /// Scales start, end and any arc centre, and keeps a segment with no centre without one; the
    /// result is a new array, so the input path is not modified.
    /// </summary>
    public static IReadOnlyList<BarPathSegment> ScalePath(IReadOnlyList<BarPathSegment> path, double factor) =>
        path.Select(s => s with
        {
            StartMm = ToMm(s.StartMm, factor),
            EndMm = ToMm(s.EndMm, factor),
            CenterMm = s.CenterMm is { } c ? ToMm(c, factor) : null,
        }).ToArray();

    /// <summary>
    /// Re-expresses a model in another drawing unit, moving its anchor so the
    /// geometric start point is unchanged. Bend centres and lengths are
    /// magnitudes, so only the reference frame moves. The stirrup distribution
    /// is expressed in the same unit as the body and is rebased with it; its
    /// quantity is recomputed from the distribution itself.
    /// </summary>
    public static BarCurveDocument Rebase(BarCurveDocument model, double factor)
    {
        // Only the three known factors are accepted, so a value taken from Factor passes and any
        // other value is rejected before the model is touched.
        if (factor is not (DrawingUnit.MillimetreFactor or DrawingUnit.CentimetreFactor or DrawingUnit.MetreFactor))
        {
            throw new ArgumentException("Unknown drawing unit.");
        }

        model.Validate();
        // Rebasing to the unit the model already has returns the same instance unchanged.
        if (model.DrawingUnitMm == factor)
        {
            return model;
        }

        var geometricStart = GeometricStart(model);
        // Worked example: going from cm (10) to mm (1) gives a ratio of 0.1, so a start at (500,
        // 200) is redrawn at (50, 20).
        var ratio = factor / model.DrawingUnitMm;
        var renderedStart = ToMm(geometricStart, ratio);
        // Segments are shifted by the offset from the old start to the rescaled start and are not
        // rotated (angle 0); only the anchor moves.
        var moved = model with
        {
            DrawingUnitMm = factor,
            Segments = StirrupShapeFactory.Transform(
                model.Segments,
                new Point2(renderedStart.X - geometricStart.X, renderedStart.Y - geometricStart.Y),
                0.0),
        };

        var distribution = model.Distribution;
        if (distribution is not null)
        {
            var rebased = distribution with
            {
                StartMm = ToMm(distribution.StartMm, ratio),
                EndMm = ToMm(distribution.EndMm, ratio),
            };
            if (distribution.Mode == StirrupDistributionMode.VariableZones)
            {
                // Zone lengths are stretched by the same factor as the usable length, so the zones
                // keep their share of it.
                var lengthRatio = rebased.UsableLengthMm / distribution.UsableLengthMm;
                rebased = rebased with
                {
                    Zones = distribution.Zones.Select(z => z with { LengthMm = z.LengthMm * lengthRatio }).ToArray(),
                };
            }

            // Quantity is recomputed from the rebased stations, so it always matches the
            // distribution.
            moved = moved with { Distribution = rebased, Quantity = rebased.StationsMm().Count };
        }

        // Validated again so a rebase can never return an inconsistent model.
        moved.Validate();
        return moved;
    }

    /// <summary>
    /// Start of the bar path. Stirrups hold it in their agreed anchor (the
    /// body's first point is a bend vertex); other bars hold it by their
    /// first segment.
    /// </summary>
    internal static Point2 GeometricStart(BarCurveDocument model) =>
        model.ReinforcementRole == BarModelRole.Stirrup
            ? StirrupPlacement.AnchorMm(model)
            : BarEndHookEditor.Read(model).Body[0].StartMm;
}
