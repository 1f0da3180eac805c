/*
 * Holds paper-relative dimension defaults in paper millimetres, along with colours and decimal
 * places. Validate checks each value against a fixed range, and OverallScale turns the style into
 * a paper-to-model multiplier. OverallScale first validates both this style and the presentation
 * options, so invalid settings throw instead of producing a scale.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalbeTor.Core.Detailing;

/// <summary>GalbeTor's own paper-relative dimension defaults for one source drawing duty.</summary>
public sealed record DimensionPresentationStyle
{
    public AnnotationFont Font { get; init; } = new();
    public double TextHeightPaperMm { get; init; } = 3.5;
    public double ArrowSizePaperMm { get; init; } = 2.5;
    public double TextGapPaperMm { get; init; } = .625;
    public double ExtensionOffsetPaperMm { get; init; } = 1.25;
    public double ExtensionOvershootPaperMm { get; init; } = 1.25;
    public string TextColor { get; init; } = "#000000";
    public string LineColor { get; init; } = "#000000";
    public int DecimalPlaces { get; init; } = 1;
    public bool ShowUnitSuffix { get; init; }

    public void Validate()
    {
        if (Font is null) throw new ArgumentException(Prompt.Phase5DimPresentationStyleInvalid);
        Font.Validate();
        foreach (var paper in new[] { TextHeightPaperMm, ArrowSizePaperMm })
        {
            // Text height and arrow size must lie between 0.1 and 10 paper mm; NaN and infinities
            // fail double.IsFinite.
            if (!double.IsFinite(paper) || paper is < .1 or > 10)
                throw new ArgumentException(Prompt.Phase5DimPresentationStyleInvalid);
        }
        // These spacing values may be zero but not negative, and at most 10 paper mm.
        foreach (var paper in new[] { TextGapPaperMm, ExtensionOffsetPaperMm, ExtensionOvershootPaperMm })
        {
            if (!double.IsFinite(paper) || paper is < 0 or > 10)
                throw new ArgumentException(Prompt.Phase5DimPresentationStyleInvalid);
        }
        if (DecimalPlaces is < 0 or > 6) throw new ArgumentException(Prompt.Phase5DimPresentationStyleInvalid);
        // A null colour is rejected before the regex call, because Regex.IsMatch throws on null
        // input.
        foreach (var color in new[] { TextColor, LineColor })
            if (color is null || !Regex.IsMatch(color, DrawingPresentationOptions.ColorPattern))
                throw new ArgumentException(Prompt.Phase5DimPresentationStyleInvalid);
    }

    /// <summary>Paper-to-current-model multiplier under the committed GalbeTor millimetre convention.</summary>
    public double OverallScale(DrawingPresentationOptions presentation, double millimetresPerDrawingUnit, bool paperSpace = false)
    {
        Validate();
        presentation.Validate();
        // Example: with ScaleDenominator 50 and 1000 mm per drawing unit, the model-space result
        // is 50 / 1000 = 0.05, and the paper-space result is 1 / 1000 = 0.001.
        if (!double.IsFinite(millimetresPerDrawingUnit) || millimetresPerDrawingUnit <= 0)
            throw new ArgumentOutOfRangeException(nameof(millimetresPerDrawingUnit));
        // A paper-space real item supplies the paper view's factor; its old scale must not be counted twice.
        return (paperSpace ? 1 : presentation.ScaleDenominator) / millimetresPerDrawingUnit;
    }
}
