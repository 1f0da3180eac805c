/*
 * Holds two init-only records for section callouts. One gives the per-callout options: the label,
 * the scale, and which ends are shown or reversed. The other gives the shared drawing style: font,
 * sizes, linetype, label sequence and colours. Each record's Validate throws ArgumentException at
 * the first value outside its rules, and Flip returns a mirrored copy of the options.
 */
using System.Text.RegularExpressions;

namespace GalbeTor.Core.Detailing;

public sealed record SectionCalloutOptions
{
    public string Label { get; init; } = "A";
    public int ScaleDenominator { get; init; } = 50;
    public bool ShowStart { get; init; } = true;
    public bool ShowEnd { get; init; } = true;
    public bool ReverseStart { get; init; }
    public bool ReverseEnd { get; init; }
    public bool AlignEndText { get; init; }

    /// <summary>
    /// With Label "B", Title is "B-B", and with the default denominator 50, ScaleText is "Ech
    /// 1/50".
    /// </summary>
    public string Title => Label + "-" + Label;
    public string ScaleText => "Ech 1/" + ScaleDenominator;

    /// <summary>
    /// Both reverse flags are toggled on a copy, so flipping twice gives back equal values.
    /// </summary>
    public SectionCalloutOptions Flip() => this with
    {
        ReverseStart = !ReverseStart,
        ReverseEnd = !ReverseEnd,
    };

    public void Validate()
    {
        // The label must be non-blank, at most 32 characters, and free of control characters and
        // '%'.
        if (string.IsNullOrWhiteSpace(Label) || Label.Length > 32 ||
            Label.Any(char.IsControl) || Label.Contains('%'))
            throw new ArgumentException("Repère de coupe invalide.");
        // The bounds are inclusive, so 1 and 10000 both pass.
        if (ScaleDenominator is < 1 or > 10000)
            throw new ArgumentException("Échelle de coupe invalide.");
    }
}

public sealed record SectionCalloutStyle
{
    public const string BuiltInDashed = AnnotationDefaults.Linetype.Name;
    public AnnotationFont Font { get; init; } = new();
    public double TextHeightMm { get; init; } = 25.0;
    public double ArrowSizeMm { get; init; } = 20.0;
    public string LinetypeName { get; init; } = AnnotationDefaults.Linetype.Name;
    public double LinetypeScale { get; init; } = 1.0;
    public string LabelSequence { get; init; } = "AZ";
    public double DashMm { get; init; } = 50.0;
    public double GapMm { get; init; } = 25.0;
    public string LineColor { get; init; } = "#A40000";
    public string TextColor { get; init; } = "#111111";
    public string ArrowColor { get; init; } = "#111111";

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(LinetypeName) || LinetypeName.Length > 255 ||
            LinetypeName.Any(char.IsControl))
            throw new ArgumentException("Type de ligne de coupe invalide.");
        // NaN and infinities fail IsFinite before the inclusive 0.001 to 1000 range is checked.
        if (!double.IsFinite(LinetypeScale) || LinetypeScale is < 0.001 or > 1000.0)
            throw new ArgumentException("Échelle de type de ligne invalide.");
        // The match is exact and case-sensitive, so "az" is rejected.
        if (LabelSequence is not ("AZ" or "ZA"))
            throw new ArgumentException("Séquence de repère invalide.");
        // The null check comes first so that the Font.Validate call below cannot hit a null
        // reference.
        if (Font is null)
            throw new ArgumentException("Police de coupe manquante.");
        Font.Validate();
        // Each of the four sizes must be finite and lie within 0.1 to 10000 mm.
        if (new[] { TextHeightMm, ArrowSizeMm, DashMm, GapMm }.Any(v =>
                !double.IsFinite(v) || v is < 0.1 or > 10000))
            throw new ArgumentException("Dimensions de coupe invalides.");
        // A null colour is rejected before Regex.IsMatch, which throws on null input.
        foreach (var color in new[] { LineColor, TextColor, ArrowColor })
            if (color is null || !Regex.IsMatch(color, ReportColor.Pattern))
                throw new ArgumentException("Couleur de coupe invalide.");
    }
}
