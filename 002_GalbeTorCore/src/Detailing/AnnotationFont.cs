/*
 * Holds the font family and bold or italic styling for annotation text. The default family is
 * localized, and Validate rejects blank, overlong, padded or control-character names.
 */
namespace GalbeTor.Core.Detailing;

public sealed record AnnotationFont
{
    public string Family { get; init; } = GalbeTor.Core.Localization.EuropeanLanguagePack.Text("annotation_text.default_font");
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Family) || Family.Length > 128 || Family != Family.Trim() ||
            Family.Any(char.IsControl)) throw new ArgumentException("Annotation font family is invalid.");
    }
}
