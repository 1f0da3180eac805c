namespace GalbeTor.Core.Detailing;

/// <summary>Editable presentation for constructive annotations on a sheet or detail layout.</summary>
public sealed record ConstructiveRebarStyle
{
    /// <summary>Constructive annotation text font.</summary>
    public AnnotationFont Font { get; init; } = new();

    /// <summary>Default leader and landmark color.</summary>
    public string LineColor { get; init; } = "#E24A18";

    /// <summary>Default annotation text color.</summary>
    public string TextColor { get; init; } = "#111111";

    /// <summary>Text height in millimetres on the sheet.</summary>
    public double TextHeightPaperMm { get; init; } = 2.5;

    /// <summary>Arrowhead size in millimetres on the sheet.</summary>
    public double ArrowSizePaperMm { get; init; } = 2.0;

    /// <summary>Gap between an arrow end and its text in millimetres.</summary>
    public double TextGapPaperMm { get; init; } = 0.6;

    /// <summary>
    /// Call before using the style; every failure throws ArgumentException.
    /// </summary>
    public void Validate()
    {
        // The null check comes first because Font.Validate would otherwise be called on null.
        if (Font == null) throw new ArgumentException("A fonte das anotações é obrigatória.");
        Font.Validate();
        // Only the six-digit #RRGGBB form passes; short forms like #FFF and null are rejected.
        foreach (var c in new[] { LineColor, TextColor })
            if (c == null || !System.Text.RegularExpressions.Regex.IsMatch(c, "^#[0-9A-Fa-f]{6}$"))
                throw new ArgumentException(
                    "As cores das anotações construtivas devem estar no formato #RRGGBB.");
        // IsFinite rejects NaN and infinities, which the range comparisons alone would let
        // through. The gap may be 0, while text and arrow need at least 0.1 mm.
        if (!double.IsFinite(TextHeightPaperMm) || TextHeightPaperMm < .1 || TextHeightPaperMm > 20 ||
            !double.IsFinite(ArrowSizePaperMm) || ArrowSizePaperMm < .1 || ArrowSizePaperMm > 20 ||
            !double.IsFinite(TextGapPaperMm) || TextGapPaperMm < 0 || TextGapPaperMm > 20)
            throw new ArgumentException(
                "Texto, seta e afastamento das anotações construtivas devem estar entre 0,1 mm e 20 mm.");
    }
}
