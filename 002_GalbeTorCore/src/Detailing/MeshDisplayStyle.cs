using xa;

namespace GalbeTor.Core.Detailing;

/// <summary>Immediate-display and annotation style.</summary>
public sealed record MeshDisplayStyle
{
    public AnnotationFont Font { get; init; } = new();
    public string Mode { get; init; } = akx.mm();
    public string TextColor { get; init; }
    public string ContourColor { get; init; }
    public string GridColor { get; init; }
    public string? SymbolFurtherCornerColor { get; init; }
    public bool ShowLabels { get; init; } = true;
    /// <summary>Text height in millimetres for this display mode.</summary>
    public double TextHeightMm { get; init; } = 40;

    /// <summary>Rejects a missing font, malformed colours, unknown modes, and non-finite or out-of-range text heights.</summary>
    public void Validate()
    {
        if (Font == null) throw new ArgumentException(akx.nK());
        Font.Validate();
        // Null colours are allowed; only set colours must match the pattern.
        if (new[] { TextColor, ContourColor, GridColor }.Any(colour => colour is not null && !System.Text.RegularExpressions.Regex.IsMatch(colour, akx.FK())))
            throw new ArgumentException(akx.nk());
        // Text height must be finite and within 0.1 to 10000, and the mode must be one of the two
        // accepted values.
        if ((Mode != akx.mm() && Mode != akx.mN()) || !double.IsFinite(TextHeightMm) || TextHeightMm is < .1 or > 10000)
            throw new ArgumentException(akx.nL());
    }
}
